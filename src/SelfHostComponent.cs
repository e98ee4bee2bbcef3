/*
 * Exposes a signature pad over HTTP. A WCF web contract maps each GET query, and one POST, to an
 * operation that answers in JSON. A single service instance forwards each call to one SignObjE640
 * object, which holds all pad state. The service adds the window handle it was given at
 * construction to InitialDevice and passes other arguments through unchanged. The one exception is
 * Decode, which first reads the request body into a string. The enums and small classes below are
 * the shapes that the native layer fills and that the JSON results carry.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Microsoft.Win32;

namespace SelfHostComponent
{
    /// <summary>
    /// Values are passed to native calls as device ids. InitialDevice casts any int to this type
    /// without checking, so an id with no member here, such as 6, still reaches the native call.
    /// </summary>
    public enum DEVICE_TYPE_ID
    {
        ///<summary>
        ///無簽屑板
        ///</summary>
        NONE_DEVICE = 0,
        ///<summary>
        ///PPNature
        ///</summary>
        PPNature_DEVICE = 1,
        ///<summary>
        ///PPL398
        ///</summary>
        PPL398_DEVICE = 2,
        ///<summary>
        ///PPLC7000
        ///</summary>
        PPLC700_DEVICE = 3,
        ///<summary>
        ///PPE640
        ///</summary>
        PPE640_DEVICE = 4,
        ///<summary>
        ///PPL500
        ///</summary>
        PPL500_DEVICE = 5,
        ///<summary>
        ///PPL501F
        ///</summary>
        PPL501F_DEVICE = 7,
        ///<summary>
        ///PPW300
        ///</summary>
        PPW300_DEVICE = 8,
        ///<summary>
        ///PPL1000
        ///</summary>
        PPL1000_DEVICE = 9,
    }

    /// <summary>
    /// Filled by the native getPackets call through a ref parameter, so field order and types must
    /// match what that call writes. GetPointer writes the packet index into btn before the call and
    /// copies X, Y, Press and bStrokeEnd afterwards.
    /// </summary>
    public struct tagPACKETS
    {
        public int btn;
        public int X;
        public int Y;
        public int Press;
        public bool bStrokeEnd;
    }

    /// <summary>
    /// Receives the pair returned for device-info indexes 2 and 3, which GetDeviceInfo formats as
    /// "axMin,axMax".
    /// </summary>
    public struct tagPPAXIS
    {
        public int axMin;
        public int axMax;
    }

    /// <summary>
    /// GetInks and GetDrawingVideoBase64Data only ever set INK. Json.NET writes enums as their
    /// numbers by default, so the JSON carries 0 for INK.
    /// </summary>
    public enum EventType
    {
        INK,
        BUTTON_OK,
        BUTTON_CANCEL,
        FP
    }

    /// <summary>
    /// One element of the JSON array from GetPointer. Time is a copy of the native timestamp string
    /// for that point, or null when the native call returns a zero pointer.
    /// </summary>
    public class Ink
    {
        public int pressure;
        public int x;
        public int y;
        public bool bStrokeEnd;
        public string Time;
    }

    /// <summary>
    /// One element of the JSON array that Decode returns. bStrokeEnd is true when the third decoded
    /// field of the packet is nonzero.
    /// </summary>
    public class NoPressureInk
    {
        public int x;
        public int y;
        public bool bStrokeEnd;
    }

    /// <summary>
    /// Element of the JSON lists from GetInks and GetDrawingVideoBase64Data. base64ImageLength is
    /// set only by the video method and stays 0 in GetInks results.
    /// </summary>
    public class PPSignEvent
    {
        public EventType type;
        public string base64Image;
        public int base64ImageLength;
    }

    /// <summary>
    /// The web operations, one for each member of SignObjInterface, answering in JSON.
    /// </summary>
    [ServiceContract]
    public interface ISelfHostService
    {
        /// <summary>
        /// With WebGet and no template, arguments bind from the query string by name, for example
        /// InitialDevice?id=4&amp;width=500&amp;height=300. The window handle is not part of the
        /// request.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        bool InitialDevice(int id, int width, int height);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        bool IsValid();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        bool UninitialDevice();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        void Clear();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        int GetSize();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string GetPointer();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        void SetPenWidth(int width);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        void SetPenStyle(int style);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        void SetPenColor(int R, int G, int B);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string Encode(int type);

        /// <summary>
        /// The encoded string is the raw POST body; type and path come in the query.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Decode?type={type}&path={path}", ResponseFormat = WebMessageFormat.Json)]
        string Decode(int type, string path, Stream encodeString);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string GetDecodeFilePath();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        void About();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string GetDeviceInfo(int type);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        void SetClip(int width, int height);

        /// <summary>
        /// A path without a drive or UNC prefix is placed under the user's Personal folder. The
        /// reply is the saved path on success, the native error code as text on failure, or null
        /// when the path leaves that folder.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string SaveDrawImage(int type, int dpi, string path);

        /// <summary>
        /// Meant for polling: the reply holds an ink event only when the encoded drawing differs
        /// from the one returned by the previous call.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string GetInks();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string PadID();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        int GetDeviceConfirmOrCancelKeyStatus();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string SaveDrawVideo(int type, int fpsIndex, string path);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string GetDrawingVideoBase64Data();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string EnableSaveVideoData(bool bEnable);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string GetSVGImageBase64Data();
    }

    /// <summary>
    /// One instance serves every request with one pad drawing into the window hWnd.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SelfHostService : ISelfHostService
    {
        /// <summary>
        /// One device object for the life of the service. With the single instance mode every
        /// request shares it, including the last-seen ink kept by GetInks and the last decode path.
        /// </summary>
        private readonly SignObjInterface signObj = new SignObjE640();
        private readonly IntPtr hWnd;

        /// <summary>
        /// WCF accepts a ready-built service instance like this one only with
        /// InstanceContextMode.Single, which is how the window handle reaches the service.
        /// </summary>
        public SelfHostService(IntPtr hWnd)
        {
            this.hWnd = hWnd;
        }

        public bool InitialDevice(int id, int width, int height)
        {
            return signObj.InitialDevice(id, hWnd, width, height);
        }

        public bool IsValid()
        {
            return signObj.IsValid();
        }

        public bool UninitialDevice()
        {
            return signObj.UninitialDevice();
        }

        public void Clear()
        {
            signObj.Clear();
        }

        public int GetSize()
        {
            return signObj.GetSize();
        }

        public string GetPointer()
        {
            return signObj.GetPointer();
        }

        public void SetPenWidth(int width)
        {
            signObj.SetPenWidth(width);
        }

        public void SetPenStyle(int style)
        {
            signObj.SetPenStyle(style);
        }

        public void SetPenColor(int R, int G, int B)
        {
            signObj.SetPenColor(R, G, B);
        }

        public string Encode(int type)
        {
            return signObj.Encode(type);
        }

        /// <summary>
        /// Reads the whole POST body as text and disposes the request stream. The device method
        /// takes the encoded text before the path, the reverse of this signature's order.
        /// </summary>
        public string Decode(int type, string path, Stream encodeString)
        {
            using (StreamReader reader = new StreamReader(encodeString))
            {
                return signObj.Decode(type, reader.ReadToEnd(), path);
            }
        }

        public string GetDecodeFilePath()
        {
            return signObj.GetDecodeFilePath();
        }

        public void About()
        {
            signObj.About();
        }

        public string GetDeviceInfo(int type)
        {
            return signObj.GetDeviceInfo(type);
        }

        public void SetClip(int width, int height)
        {
            signObj.SetClip(width, height);
        }

        public string SaveDrawImage(int type, int dpi, string path)
        {
            return signObj.SaveDrawImage(type, dpi, path);
        }

        public string GetInks()
        {
            return signObj.GetInks();
        }

        public string PadID()
        {
            return signObj.PadID();
        }

        public int GetDeviceConfirmOrCancelKeyStatus()
        {
            return signObj.GetDeviceConfirmOrCancelKeyStatus();
        }

        public string SaveDrawVideo(int type, int fpsIndex, string path)
        {
            return signObj.SaveDrawVideo(type, fpsIndex, path);
        }

        public string GetDrawingVideoBase64Data()
        {
            return signObj.GetDrawingVideoBase64Data();
        }

        public string EnableSaveVideoData(bool bEnable)
        {
            return signObj.EnableSaveVideoData(bEnable);
        }

        public string GetSVGImageBase64Data()
        {
            return signObj.GetSVGImageBase64Data();
        }
    }
}
