using System;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// What a plugin's menu item runs its script against (a data grid, a database session): the
    /// item's Click is wired to <see cref="RunScript"/>, with the PluginMenuItem as sender.
    /// </summary>
    public interface PluginDelegate
    {
        void RunScript(object sender, EventArgs e);
    }
}
