/*
 * Shows any exception that reaches the application domain unhandled in a message box, with the
 * exception text below a fixed first line; the handler is added when the App is constructed.
 */
using System;
using System.Windows;

namespace Autogen_WS
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // Add handler for UnhandledException
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler((s, e) => {
                    var ex = e.ExceptionObject;

                    MessageBox.Show("fjdisaojferioa"+Environment.NewLine+ex);
                });
        }
    }
}
