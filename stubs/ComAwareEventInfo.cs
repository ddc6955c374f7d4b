// Stand-in for System.Runtime.InteropServices.ComAwareEventInfo (System.Core), whose constructor
// throws NotImplementedException under Mono. Compiled into the application: it adds the handler
// to the named event of the managed object that implements the event interface.
namespace System.Runtime.InteropServices
{
    public class ComAwareEventInfo
    {
        private readonly Reflection.EventInfo eventInfo;

        public ComAwareEventInfo(Type type, string eventName)
        {
            eventInfo = type.GetEvent(eventName) ?? throw new ArgumentException("No event " + eventName + " on " + type.FullName);
        }

        public void AddEventHandler(object target, Delegate handler)
        {
            eventInfo.AddEventHandler(target, handler);
        }
    }
}
