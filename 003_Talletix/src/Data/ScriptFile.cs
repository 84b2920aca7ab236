/*
 * Keeps one script's text in memory and detects unsaved edits by comparing it with the text last
 * read from or written to disk. All disk access goes through an injectable file system, falling
 * back to the physical one. The constructor loads an existing file unless it is marked new. Save
 * creates a missing parent directory before writing. SaveAs writes a copy to another path and
 * returns that copy.
 */
using System;
using System.IO;

namespace Talletix.Data;

public class ScriptFile
{
	private readonly Talletix.Services.IFileSystem _fileSystem;
	private string _originalContent = string.Empty;
	private string _content = string.Empty;

	public string FilePath { get; }

	public string Name => Path.GetFileName(FilePath);

	public string Directory => Path.GetDirectoryName(FilePath) ?? string.Empty;

	public string Content
	{
		get => _content;
		// A null assignment is stored as an empty string, so IsDirty only ever compares two
		// non-null strings.
		set => _content = value ?? string.Empty;
	}

	public bool IsDirty => _content != _originalContent;

	public bool IsNew { get; private set; }

	public ScriptFile(string filePath, bool isNew = false, Talletix.Services.IFileSystem? fileSystem = null)
	{
		FilePath = Path.GetFullPath(filePath);
		IsNew = isNew;
		_fileSystem = fileSystem ?? new Talletix.Services.PhysicalFileSystem();

		// If the file is missing, both texts stay empty and IsDirty is false until Content is set.
		if (!isNew && _fileSystem.FileExists(filePath))
		{
			Load();
		}
	}

	/// <summary>
	/// Create a new empty script file with template content
	/// </summary>
	public static ScriptFile CreateNew(string suggestedPath)
	{
		var file = new ScriptFile(suggestedPath, isNew: true);
		var ext = Path.GetExtension(suggestedPath).ToLower();

		if (ext == ".lua")
		{
			file.Content = "-- Your Lua automation code here\n\n";
		}
		else if (ext == ".janet")
		{
			file.Content = "# Your Janet automation code here\n\n";
		}
		else
		{
			file.Content = "async function main() {\r\n    // Your automation code here\r\n\r\n}\r\n";
		}

		return file;
	}

	/// <summary>
	/// Load content from disk
	/// </summary>
	public void Load()
	{
		if (_fileSystem.FileExists(FilePath))
		{
			_content = _fileSystem.ReadAllText(FilePath);
			_originalContent = _content;
			IsNew = false;
		}
	}

	/// <summary>
	/// Save content to disk
	/// </summary>
	public void Save()
	{
		var dir = Path.GetDirectoryName(FilePath);
		if (!string.IsNullOrEmpty(dir) && !_fileSystem.DirectoryExists(dir))
		{
			_fileSystem.CreateDirectory(dir);
		}

		_fileSystem.WriteAllText(FilePath, _content);
		// Making the saved text the new baseline turns IsDirty false again.
		_originalContent = _content;
		IsNew = false;
	}

	/// <summary>
	/// Save to a new path
	/// </summary>
	public ScriptFile SaveAs(string newPath)
	{
		// The copy uses this instance's file system, while this instance's content, path and dirty
		// state stay as they were.
		var newFile = new ScriptFile(newPath, isNew: true, fileSystem: _fileSystem)
		{
			Content = _content
		};
		newFile.Save();
		return newFile;
	}
}
