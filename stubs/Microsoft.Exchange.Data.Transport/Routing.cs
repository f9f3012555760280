// Stand-in for Exchange Server's transport API: the routing agent types that the agent uses, and
// one call through which the host's part raises OnCategorizedMessage.
using System;

namespace Microsoft.Exchange.Data.Transport.Routing
{
    /// <summary>
    /// The host calls CreateAgent for each agent instance it wants.
    /// </summary>
    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }

    public delegate void CategorizedMessageEventHandler(CategorizedMessageEventSource source, QueuedMessageEventArgs e);

    public class CategorizedMessageEventSource
    {
    }

    public class QueuedMessageEventArgs : EventArgs
    {
        private MailItem m_mailItem;

        public QueuedMessageEventArgs(MailItem mailItem)
        {
            m_mailItem = mailItem;
        }

        public MailItem MailItem
        {
            get
            {
                return m_mailItem;
            }
        }
    }

    public abstract class RoutingAgent
    {
        public event CategorizedMessageEventHandler OnCategorizedMessage;

        /// <summary>
        /// Raises OnCategorizedMessage for one message, as the host does once it has categorized it.
        /// </summary>
        public void RaiseCategorizedMessage(MailItem mailItem)
        {
            if (OnCategorizedMessage != null)
                OnCategorizedMessage(new CategorizedMessageEventSource(), new QueuedMessageEventArgs(mailItem));
        }
    }
}
