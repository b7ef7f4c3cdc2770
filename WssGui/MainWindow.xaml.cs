/*
 * Builds the main window and runs the relay server on its own thread, so the server's endless
 * blocking loop never holds up the UI.
 */
using System.Windows;

namespace WssGui
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            System.Console.WriteLine("Serv not start");
            System.Threading.Thread serverThread = new System.Threading.Thread(delegate () {
                try
                {
                    WsServer.WsServerStart();
                }
                catch (System.Exception ex)
                {
                    // The error only reaches the console, and the server thread then ends.
                    System.Console.WriteLine(ex.Message);
                }
            });
            // A background thread lets the process exit when the window closes, even though the
            // loop never returns.
            serverThread.IsBackground = true;
            serverThread.Start();
        }

        private void Meow_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Meow");
        }
    }
}
