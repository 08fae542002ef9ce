using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using Microsoft.Data.Sqlite;

namespace ZalveLix.Foundation
{
    public static class VDialogPageView
    {
        /// <summary>
        /// Shows the page in a modal dialog window owned by the main window.
        /// </summary>
        public static bool? Show(FrameworkElement page) => new Window
        {
            Content = page,
            Owner = Application.Current.MainWindow,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        }.ShowDialog();

        public static Window Get(DependencyObject page) => Window.GetWindow(page);
    }

    /// <summary>
    /// The program's local SQLite file; the schema is created once, before the first statement.
    /// </summary>
    public static class VSQLite
    {
        static readonly string ConnectionString;

        static VSQLite()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveLix"));
            ConnectionString = "Data Source=" + Path.Combine(folder.FullName, "local.db");
            ExecuteNonQuery("create table if not exists tips(id primary key, sync_op)");
        }

        public static int ExecuteNonQuery(string sql, params (string Name, object Value)[] parameters) => Execute(sql, parameters, command => command.ExecuteNonQuery());

        public static object ExecuteScalar(string sql, params (string Name, object Value)[] parameters) => Execute(sql, parameters, command => command.ExecuteScalar());

        static T Execute<T>(string sql, (string Name, object Value)[] parameters, Func<SqliteCommand, T> run)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = new SqliteCommand(sql, connection);
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value);
            }
            return run(command);
        }
    }

    /// <summary>
    /// The one client of the cloud phone service. The setting ZALVELIX_SERVICE (an environment
    /// variable) gives its address, which defaults to this machine.
    /// </summary>
    public static class CloudPhoneClient
    {
        public static readonly HttpClient Http = new() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("ZALVELIX_SERVICE") ?? "http://127.0.0.1:5080") };
    }
}

namespace ZalveLix.Foundation.Extensions
{
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// The first descendant of type T, depth-first, or null.
        /// </summary>
        public static T FindVisualChild<T>(this DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var found = child as T ?? child.FindVisualChild<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
