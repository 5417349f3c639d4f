namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// The AI vendor changes made in Preferences, passed on to the assistant of each workspace
    /// tab of this window.
    /// </summary>
    public partial class WorkspaceWindow
    {
        public void NotifyVendorAdded(string vendorId)
        {
            foreach (var item in WorkspaceTabs) item.Workspace.AssistantTab.NotifyVendorAdded(vendorId);
        }

        public void NotifyVendorDeleted(string vendorId)
        {
            foreach (var item in WorkspaceTabs) item.Workspace.AssistantTab.NotifyVendorDeleted(vendorId);
        }

        public void NotifyVendorDetailChanged(string vendorId)
        {
            foreach (var item in WorkspaceTabs) item.Workspace.AssistantTab.NotifyVendorDetailChanged(vendorId);
        }

        public void NotifyVendorApiKeyChanged(string vendorId)
        {
            foreach (var item in WorkspaceTabs) item.Workspace.AssistantTab.NotifyVendorApiKeyChanged(vendorId);
        }
    }
}
