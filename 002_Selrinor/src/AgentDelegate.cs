namespace Selrinor {
    // Agent reports every activity change (backup, restore, download, upload) to its delegate, the ArqServer.
    public interface AgentDelegate {
        void AgentActivityDidChange(Activity theActivity);
    }
}
