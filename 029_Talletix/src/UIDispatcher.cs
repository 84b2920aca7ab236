using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Talletix;

public static class UIDispatcher
{
    public static void Run(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            action();
            return;
        }

        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Invoke(action);
        }
    }
    
    public static T Run<T>(Func<T> func)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return func();
        }

        if (dispatcher.CheckAccess())
        {
            return func();
        }
        else
        {
            return dispatcher.Invoke(func);
        }
    }

    public static Task RunAsync(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            action();
            return Task.CompletedTask;
        }

        if (dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        else
        {
            return dispatcher.InvokeAsync(action).Task;
        }
    }

    public static Task<T> RunAsync<T>(Func<T> func)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return Task.FromResult(func());
        }

        if (dispatcher.CheckAccess())
        {
            return Task.FromResult(func());
        }
        else
        {
            return dispatcher.InvokeAsync(func).Task;
        }
    }

    public static async Task RunAsync(Func<Task> asyncFunc)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            await asyncFunc();
            return;
        }

        if (dispatcher.CheckAccess())
        {
            await asyncFunc();
        }
        else
        {
            await await dispatcher.InvokeAsync(asyncFunc);
        }
    }
    
    public static async Task<T> RunAsync<T>(Func<Task<T>> asyncFunc)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
             return await asyncFunc();
        }

        if (dispatcher.CheckAccess())
        {
            return await asyncFunc();
        }
        else
        {
            return await await dispatcher.InvokeAsync(asyncFunc);
        }
    }
}
