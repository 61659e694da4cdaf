/*
 * Finds a remote machine's UTC offset by asking NetRemoteTOD first and falling back to WMI's
 * Win32_OperatingSystem when that call fails or reports no zone. Each success is labelled with the
 * method that produced it. When both fail, the result carries neither offset nor source, only both
 * error messages.
 */
using System.ComponentModel;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;

namespace TaskPier.Core.WindowsTasks;

/// <summary>Reads a machine's time zone with NetRemoteTOD, WMI when that is refused</summary>
public sealed class ServerTimeZoneReader : IServerTimeZone
{
	private const int TimeZoneFieldOffset = 24;

	public ServerUtcOffset Read(string server, CancellationToken ct)
	{
		string target = server.Trim();
		string remoteError;

		try
		{
			// NetRemoteTOD counts minutes west, so it is negated: 300 west becomes -05:00.
			if (RemoteTimeZoneMinutesWest(target) is { } west)
				return new ServerUtcOffset(TimeSpan.FromMinutes(-west), "NetRemoteTOD", null);

			remoteError = "the server reports no time zone";
		}
		catch (Win32Exception ex)
		{
			remoteError = ex.Message;
		}

		// Cancellation is checked only here, between the two attempts, so a slow NetRemoteTOD call
		// still runs to its end.
		ct.ThrowIfCancellationRequested();

		try
		{
			// WMI already counts minutes east, so no sign change is needed: 330 gives +05:30.
			int east = WmiCurrentTimeZone(target);
			return new ServerUtcOffset(TimeSpan.FromMinutes(east), "WMI", null);
		}
		catch (Exception ex) when (ex is ManagementException or COMException
			or UnauthorizedAccessException or InvalidOperationException or FormatException or InvalidCastException)
		{
			// Only the exception types listed in the filter become a Failed result; any other
			// exception propagates to the caller.
			return ServerUtcOffset.Failed($"NetRemoteTOD: {remoteError.Trim()}; WMI: {ex.Message.Trim()}");
		}
	}

	/// <summary>How far behind UTC a remote machine's local clock runs, null when it has no time zone</summary>
	// TIME_OF_DAY_INFO's tod_timezone field sits at byte 24 and reads -1 when the machine has no time zone.
	private static int? RemoteTimeZoneMinutesWest(string server)
	{
		// The finally block frees the buffer whenever it is non-zero, including when a non-zero
		// error code is about to be thrown.
		int error = NetRemoteTOD(@"\\" + server, out IntPtr buffer);
		try
		{
			if (error != 0)
				throw new Win32Exception(error);
			if (buffer == IntPtr.Zero)
				return null;

			int west = Marshal.ReadInt32(buffer, TimeZoneFieldOffset);
			return west == -1 ? null : west;
		}
		finally
		{
			if (buffer != IntPtr.Zero)
				NetApiBufferFree(buffer);
		}
	}

	[DllImport("netapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern int NetRemoteTOD(string uncServerName, out IntPtr bufferPtr);

	[DllImport("netapi32.dll", ExactSpelling = true)]
	private static extern int NetApiBufferFree(IntPtr buffer);

	/// <summary>The machine's CurrentTimeZone from WMI, minutes east of UTC</summary>
	private static int WmiCurrentTimeZone(string server)
	{
		var options = new ConnectionOptions
		{
			Impersonation = ImpersonationLevel.Impersonate,
			Authentication = AuthenticationLevel.PacketPrivacy,
			Timeout = TimeSpan.FromSeconds(20)
		};

		var scope = new ManagementScope(@"\\" + server + @"\root\cimv2", options);
		scope.Connect();

		var query = new ObjectQuery("SELECT CurrentTimeZone FROM Win32_OperatingSystem");
		var enumeration = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(20), ReturnImmediately = false };

		using var searcher = new ManagementObjectSearcher(scope, query, enumeration);
		using var result = searcher.Get();

		// Only the first object is read; an empty result falls through to the throw, which Read
		// turns into a Failed result.
		foreach (ManagementBaseObject operatingSystem in result)
		{
			using (operatingSystem)
				return Convert.ToInt32(operatingSystem["CurrentTimeZone"], CultureInfo.InvariantCulture);
		}

		throw new InvalidOperationException("Win32_OperatingSystem returned nothing");
	}
}
