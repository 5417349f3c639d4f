/*
 * Row model for one tag. The colour is looked up in the app settings on every read, so
 * ColorChanged only has to raise a notification for bindings to fetch the new value. SetEdit
 * switches the row in and out of edit mode and notifies the view.
 */
using System;
using System.ComponentModel;

namespace MelsaVel.Source.Windows.Form.Tags
{
    public class ColorRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public void OnPropertyChanged(String name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public String Name => Key;
        public String Key { get; }
        public Boolean IsEditing { get; set; } = false;

        public void ColorChanged()
        {
            OnPropertyChanged("Color");
        }

        public System.Windows.Media.SolidColorBrush Color => AppDelegate.AppSetting.GetTagColorFor(Key);

        public ColorRow(String key)
        {
            Key = key;
        }

        public void SetEdit(Boolean value)
        {
            IsEditing = value;
            OnPropertyChanged("IsEditing");
        }
    }
}
