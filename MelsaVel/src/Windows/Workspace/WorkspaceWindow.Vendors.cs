using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// The AI vendor changes made in Preferences, passed on to the assistant of each workspace
    /// tab and each diagram tab (once its pane has made one) of this window.
    /// </summary>
    public partial class WorkspaceWindow
    {
        private IEnumerable<AssistantController> Assistants =>
            WorkspaceTabs.Select(item => item.Workspace.AssistantTab)
                .Concat(WorkspaceTab.Items.OfType<DiagramTabItem>().Select(item => item.Diagram.Assistant).Where(assistant => assistant != null))
                .ToList();

        public void NotifyVendorAdded(string vendorId)
        {
            foreach (var assistant in Assistants) assistant.NotifyVendorAdded(vendorId);
        }

        public void NotifyVendorDeleted(string vendorId)
        {
            foreach (var assistant in Assistants) assistant.NotifyVendorDeleted(vendorId);
        }

        public void NotifyVendorDetailChanged(string vendorId)
        {
            foreach (var assistant in Assistants) assistant.NotifyVendorDetailChanged(vendorId);
        }

        public void NotifyVendorApiKeyChanged(string vendorId)
        {
            foreach (var assistant in Assistants) assistant.NotifyVendorApiKeyChanged(vendorId);
        }
    }
}
