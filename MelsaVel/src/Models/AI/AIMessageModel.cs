using System;
using System.ComponentModel;

namespace MelsaVel.Source.Models.AI
{
    /// <summary>
    /// One chat message as the assistant shows and saves it. The reply is updated while it streams
    /// (Content, Error, IsFinished), so those raise PropertyChanged for the bound views.
    /// </summary>
    public class AIMessageModel : INotifyPropertyChanged
    {
        private string content = "";
        private bool error;
        private bool isFinished = true;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Names the message and, for a reply, the stream that fills it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string Type { get; set; } = "message";

        /// <summary>
        /// "user" or "assistant".
        /// </summary>
        public string Role { get; set; } = "";

        public string Content
        {
            get => content;
            set
            {
                content = value ?? "";
                OnPropertyChanged(nameof(Content));
            }
        }

        public bool Error
        {
            get => error;
            set
            {
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool IsFinished
        {
            get => isFinished;
            set
            {
                isFinished = value;
                OnPropertyChanged(nameof(IsFinished));
            }
        }
    }
}
