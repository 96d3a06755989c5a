using System.Runtime.InteropServices;

namespace SecureConnect;

/// <summary>Events of the Remote Desktop ActiveX control (the dispinterface its connection point calls).</summary>
[ComImport]
[Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IMsTscAxEvents
{
    [DispId(1)] void OnConnecting();
    [DispId(2)] void OnConnected();
    [DispId(3)] void OnLoginComplete();
    [DispId(4)] void OnDisconnected(int discReason);
    [DispId(10)] void OnFatalError(int errorCode);
    [DispId(11)] void OnWarning(int warningCode);
}

/// <summary>Receives the control's events and hands each to the callback set for it.</summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class RdpEventSink : IMsTscAxEvents
{
    public Action? Connecting { get; set; }
    public Action? Connected { get; set; }
    public Action? LoginComplete { get; set; }
    public Action<int>? Disconnected { get; set; }
    public Action<int>? FatalError { get; set; }
    public Action<int>? Warning { get; set; }

    public void OnConnecting() => Connecting?.Invoke();
    public void OnConnected() => Connected?.Invoke();
    public void OnLoginComplete() => LoginComplete?.Invoke();
    public void OnDisconnected(int discReason) => Disconnected?.Invoke(discReason);
    public void OnFatalError(int errorCode) => FatalError?.Invoke(errorCode);
    public void OnWarning(int warningCode) => Warning?.Invoke(warningCode);
}

/// <summary>The control's non-scriptable settings; the first method sets the sign-in password.</summary>
[ComImport]
[Guid("C1E6743A-41C1-4A74-832A-0DD06C1C7A0E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsTscNonScriptable
{
    void SetClearTextPassword([MarshalAs(UnmanagedType.BStr)] string password);
}
