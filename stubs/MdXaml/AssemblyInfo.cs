// Stand-in for MdXaml: the XAML namespace the library publishes.
[assembly: System.Windows.Markup.XmlnsDefinition("https://github.com/whistyun/MdXaml", "MdXaml")]
