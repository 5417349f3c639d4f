/*
 * Wraps an SQLDatabase as a checkable list entry. The check state is stored here and raises
 * PropertyChanged, while the name and logo are read from the database on every access.
 */
using System.ComponentModel;
using MelsaVel.Source.Drivers.Snowflake;
using MelsaVel.Source.Drivers.DynamoDB;
using MelsaVel.Source.Drivers.Oracle;
using MelsaVel.Source.Drivers.ClickHouse;
using MelsaVel.Source.Windows.Workspace;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelsaVel.Source.Drivers.BigQuery;
using MelsaVel.Source.Drivers.MariaDB;
using MelsaVel.Source.Drivers.SQLite;
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// One selectable database row with its check state and the database's name and logo.
    /// </summary>
    public class DatabaseItem : INotifyPropertyChanged
    {
        SQLDatabase Database;
        bool _isChecked;

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public DatabaseItem(SQLDatabase database, bool isChecked)
        {
            Database = database;
            // Goes through the property, so PropertyChanged fires even during construction, though
            // no handler is attached yet.
            IsChecked = isChecked;
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                // Raises the notification on every assignment, including when the value is
                // unchanged.
                OnPropertyChanged("IsChecked");
            }
        }

        public string Name => Database.Name;

        public ImageSource Logo => Database.Logo;
    }
}
