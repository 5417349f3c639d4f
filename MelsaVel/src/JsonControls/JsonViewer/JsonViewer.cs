// Stands in for the JsonControls.JsonViewer control (a JSON tree view), which no registry here
// serves. Compiled into the app, because JsonEditor.xaml names it as a type of the app's own
// assembly. A plain tree: Load shows a document, Children holds its root token, Refresh redraws the
// tree after the tokens were changed in place, and SelectedItemChanged reports the selected token.
// JsonViewerLoaded reports each load: the viewer as sender once the tree shows the document, or the
// parse error's message as sender when the text is no JSON; Cleanup empties the viewer.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace JsonControls.JsonViewer
{
    public class JsonViewer : UserControl
    {
        private readonly TreeView tree = new TreeView();

        /// <summary>The loaded root tokens (one after a Load).</summary>
        public List<JToken> Children { get; } = new List<JToken>();

        /// <summary>Raised with the token of the newly selected tree item.</summary>
        public event EventHandler<JToken> SelectedItemChanged;

        /// <summary>
        /// Raised after each Load: with the viewer as sender when the document shows, with the
        /// parse error's message (a string) as sender when the text is no JSON.
        /// </summary>
        public event EventHandler JsonViewerLoaded;

        public JsonViewer()
        {
            Content = tree;
            tree.SelectedItemChanged += (sender, e) =>
            {
                if (e.NewValue is TreeViewItem item && item.Tag is JToken token)
                {
                    SelectedItemChanged?.Invoke(this, token);
                }
            };
        }

        public void Load(string json)
        {
            JToken token;
            try
            {
                token = JToken.Parse(json);
            }
            catch (Newtonsoft.Json.JsonReaderException e)
            {
                Children.Clear();
                tree.Items.Clear();
                JsonViewerLoaded?.Invoke(e.Message, EventArgs.Empty);
                return;
            }
            Load(token);
        }

        public void Load(JToken token)
        {
            Children.Clear();
            if (token != null) Children.Add(token);
            Refresh();
            JsonViewerLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Empties the viewer, as its window closes.</summary>
        public void Cleanup()
        {
            Children.Clear();
            tree.Items.Clear();
        }

        public void Refresh()
        {
            tree.Items.Clear();
            foreach (var token in Children) tree.Items.Add(BuildItem(null, token));
        }

        private static TreeViewItem BuildItem(string name, JToken token)
        {
            var item = new TreeViewItem { Tag = token, IsExpanded = true };
            string prefix = name == null ? "" : name + ": ";
            switch (token)
            {
                case JObject obj:
                    item.Header = prefix + "{" + obj.Count + "}";
                    foreach (var property in obj.Properties()) item.Items.Add(BuildItem(property.Name, property.Value));
                    break;
                case JArray array:
                    item.Header = prefix + "[" + array.Count + "]";
                    for (int i = 0; i < array.Count; i++) item.Items.Add(BuildItem(i.ToString(), array[i]));
                    break;
                default:
                    item.Header = prefix + token.ToString(Newtonsoft.Json.Formatting.None);
                    break;
            }
            return item;
        }
    }
}
