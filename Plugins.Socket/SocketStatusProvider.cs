/*
 * Reports private or public status from the private flag in the cached browser message for the
 * process.
 */
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket;

[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Lowest)]
public class SocketStatusProvider : IApplicationStatusProvider
{
	public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
	{
		bool? isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
		// A missing message or a null flag gives a null status.
		return isPrivate switch
		{
			true => ApplicationStatus.Private,
			false => ApplicationStatus.Public,
			_ => null
		};
	}
}
