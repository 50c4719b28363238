using System.IO.Ports;
using System.Management;
using System.Threading.Tasks;
using QuasaTec.Cursor;

namespace QuasaTec.Service
{
    /// <summary>
    /// Tells whether a line read from a candidate port comes from the device.
    /// </summary>
    public interface IOnGalsaroDeviceScanMatch
    {
        bool OnMatch(string dataLine, SerialPort serialPort);
    }

    public interface IOnGalsaroDeviceConnectedAsync
    {
        Task OnReadAsync(object sender, SerialDataReceivedEventArgs e);
    }

    public interface IOnGalsaroDeviceReadStringAsync
    {
        Task OnReadDataStringAsync(string dataStream);
    }

    public delegate void OnCenterCursorChangeEventHandler(double pitch, double roll);
    public delegate Task OnCenterCursorChangeEventAsyncHandler(double pitch, double roll);

    public delegate void OnKeyboardInvokeEventHandler(UserInputPointer.POINT point);
    public delegate Task OnKeyboardInvokeEventAsyncHandler(UserInputPointer.POINT point);

    public delegate void OnEnableOperationChangeEventHandler(bool isOperationEnable);
    public delegate Task OnEnableOperationChangeEventAsyncHandler(bool isOperationEnable);

    public delegate void DeviceArrivedEventHandler(string deviceId, ManagementBaseObject managementBaseObject);
    public delegate void DeviceRemovedEventHandler(string deviceId, ManagementBaseObject managementBaseObject);
}
