namespace RalraRa {
    using System.Windows;

    /// <summary>
    /// The DragObject class encapsulates the data to be exchanged with Drag and Drop
    /// </summary>
    public class DragObject {
        /// <summary>
        /// Gets and sets the xaml representation of the DragObject.
        /// </summary>
        public string Xaml { get; set; }
        /// <summary>
        /// Gets and sets Desired DesignerItem Size
        /// </summary>
        public Size? DesiredSize { get; set; }
    }
}
