/*
 * Holds two fixed local ports in one shared instance: 49050 for agent requests and 49051 for the
 * web socket.
 */
namespace Selrinor
{
    public class AgentAPIConstants
    {
        static AgentAPIConstants _shared = new AgentAPIConstants();
        public static AgentAPIConstants Shared { get => _shared; }

        public int AgentRequestPort { get; private set; }
        public int WebSocketPort { get; private set; }

        private AgentAPIConstants()
        {
            this.AgentRequestPort = 49050;
            this.WebSocketPort = 49051;
        }
    }
}
