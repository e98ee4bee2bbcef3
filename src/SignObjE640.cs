/*
 * Wraps a native pad library for the PPE640 device. Each override turns the service's arguments
 * into a native call and turns the native result into a bool, int, string or JSON text. Except for
 * InitialDevice, which casts the caller's id, and the about box, which takes no id, every device
 * call passes PPE640_DEVICE. Native strings come back as pointers that are copied with
 * PtrToStringAnsi and then handed to a matching free function, so the copy must come first. Paths
 * for decoding and saving are joined to, and checked against, the user's Personal folder before
 * the native write. Between calls the class keeps the last decode path and the last encoded ink,
 * so polling GetInks reports each new drawing once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;

using System.Resources;
using System.Windows.Forms;
using SelfHostComponent.Class;
using System.Runtime.InteropServices.ComTypes;

namespace SelfHostComponent
{
    /// <summary>
    /// Created once by SelfHostService and reached by every request through that one service
    /// instance.
    /// </summary>
    class SignObjE640: SignObjInterface
    {
        /// <summary>
        /// This import and UnInitialDevice set no calling convention or charset, so they use the
        /// platform defaults rather than the Cdecl used by the rest.
        /// </summary>
        [DllImport("PPSignToolSDKProxyDll.dll")]
        public static extern bool PPE640_InitialDevice(DEVICE_TYPE_ID deviceID, IntPtr hWnd, int x, int y, int ulCanvasWidth, int ulCanvasHeight);

        [DllImport("PPSignToolSDKProxyDll.dll")]
        public static extern IntPtr PPE640_UnInitialDevice(DEVICE_TYPE_ID deviceID);

        /// <summary>
        /// Three imports bind the same native entry point with different output shapes: a
        /// pointer-sized value, a tagPPAXIS pair, or an ANSI text buffer. GetDeviceInfo chooses one
        /// by index.
        /// </summary>
        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_getDeviceInfo(DEVICE_TYPE_ID deviceID, int nIndex, out IntPtr lpOutput);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_GetHWPadID(DEVICE_TYPE_ID deviceID, StringBuilder padID);

        [DllImport("PPSignToolSDKProxyDll.dll", EntryPoint = "PPE640_getDeviceInfo",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_getDeviceInfoPPAXIS(DEVICE_TYPE_ID deviceID, int nIndex, out tagPPAXIS lpOutput);

        [DllImport("PPSignToolSDKProxyDll.dll", EntryPoint = "PPE640_getDeviceInfo",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_getDeviceInfoString(DEVICE_TYPE_ID deviceID, int nIndex, StringBuilder lpOutput);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_GetTotalPacketsNumber(DEVICE_TYPE_ID deviceID);

        /// <summary>
        /// Returns 0 for a packet that was read. GetPointer skips any packet with another result.
        /// </summary>
        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_getPackets(DEVICE_TYPE_ID deviceID, ref tagPACKETS InputReport);
        
        /// <summary>
        /// Unicode marshaling sends the StringBuilder path as a wide string; the same holds for the
        /// decode and video-save imports.
        /// </summary>
        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_SaveDrawingImage(DEVICE_TYPE_ID deviceID, uint ulFormat, StringBuilder ImageName, int dpi);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_Clear(DEVICE_TYPE_ID deviceID);
        
        /// <summary>
        /// Returns a native ANSI string. Each caller copies it and then passes the pointer to
        /// PacketsBase64EncodeFree.
        /// </summary>
        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PPE640_PacketsBase64Encode(DEVICE_TYPE_ID deviceID, int ulFormat);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PPE640_PacketsBase64EncodeFree(DEVICE_TYPE_ID deviceID, IntPtr pMem);
        
        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_Base64Decode(DEVICE_TYPE_ID deviceID, uint ulFormat, StringBuilder EncodeStr, StringBuilder SaveFileStr);


        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_GetTotalDecodePacketsNumber(DEVICE_TYPE_ID deviceID);

        /// <summary>
        /// Returns one field of a decoded packet per call. Decode asks for fields 1, 2 and 3 of
        /// each packet.
        /// </summary>
        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_GetDecodePacketsData(DEVICE_TYPE_ID deviceID, int lIndex, int lGetInkDataType);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_SetPenColor(DEVICE_TYPE_ID deviceID, uint ulR, uint ulG, uint ulB);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_SetPenStyle(DEVICE_TYPE_ID deviceID, uint ulPenID);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_SetPenWidth(DEVICE_TYPE_ID deviceID, uint ulWidth);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_SetSaveCenterImageClip(DEVICE_TYPE_ID deviceID, int bClipBlank, uint ulHorMargin, uint ulVerMargin);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PPE640_AboutBox();

        /// <summary>
        /// Returns a native timestamp string for one packet. It must go to FreeInkPointTime after
        /// being copied.
        /// </summary>
        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PPE640_GetInkPointTime(DEVICE_TYPE_ID deviceID, int lIndex);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PPE640_FreeInkPointTime(DEVICE_TYPE_ID deviceID, IntPtr pTimeString);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_GetDeviceConfirmOrCancelKeyStatus(DEVICE_TYPE_ID deviceID);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_SaveDrawingVideo(DEVICE_TYPE_ID deviceID, int nVideoEncodingFormat, int nVideoFPSIndex, StringBuilder strVideoOutputFilePath);

        /// <summary>
        /// The video and SVG data come as native strings with their own free functions, used the
        /// same way as the encode pair.
        /// </summary>
        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PPE640_GetDrawingVideoBase64Data(DEVICE_TYPE_ID deviceID);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PPE640_FreeDrawingVideoBase64Data(DEVICE_TYPE_ID deviceID, IntPtr pMem);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PPE640_EnableSaveVideoData(DEVICE_TYPE_ID deviceID, bool bEnable);
                
        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PPE640_GetSVGImageBase64Data(DEVICE_TYPE_ID deviceID);

        [DllImport("PPSignToolSDKProxyDll.dll",
        CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PPE640_FreeSVGImageBase64Data(DEVICE_TYPE_ID deviceID, IntPtr pMem);

        /// <summary>
        /// Static, so it outlives instances. It is null until Decode accepts a path, and then holds
        /// that path whether or not the native decode succeeds, since its return code is not read.
        /// </summary>
        private static string g_decodeFilePath;

        /// <summary>
        /// The canvas is placed at 0,0 in the window with the given size. The id is cast without a
        /// range check.
        /// </summary>
        public override bool InitialDevice(int id, IntPtr hWnd, int width, int height)
        {
            return PPE640_InitialDevice((DEVICE_TYPE_ID)id, hWnd, 0, 0, width, height);
        }

        /// <summary>
        /// Only the output value of index 1 is read, and a zero value means true. This is the same
        /// test GetDeviceInfo(1) makes, and the call's return code is ignored.
        /// </summary>
        public override bool IsValid()
        {
            IntPtr intPtr;
            PPE640_getDeviceInfo(DEVICE_TYPE_ID.PPE640_DEVICE, 1, out intPtr);
            if (intPtr.ToInt32() == 0) { return true; }
            else { return false; }
        }

        /// <summary>
        /// True only when the native call returns a zero pointer.
        /// </summary>
        public override bool UninitialDevice()
        {
            IntPtr iRet = PPE640_UnInitialDevice(DEVICE_TYPE_ID.PPE640_DEVICE);
            if (iRet != IntPtr.Zero) { return false; }
            else { return true; }
        }

        public override void Clear()
        {
            PPE640_Clear(DEVICE_TYPE_ID.PPE640_DEVICE);
        }

        /// <summary>
        /// Packet count of the current drawing, used by GetPointer as its loop bound.
        /// </summary>
        public override int GetSize()
        {
            return PPE640_GetTotalPacketsNumber(DEVICE_TYPE_ID.PPE640_DEVICE);
        }

        /// <summary>
        /// Reads every packet of the current drawing in index order and serializes the successful
        /// ones with their timestamps as a JSON array of Ink. An empty pad gives "[]", while an
        /// exception gives "", not an empty array.
        /// </summary>
        public override string GetPointer()
        {
            List<Ink> list = new List<Ink>();
            int packetSize = GetSize();
            try
            {
                for (int i = 0; i < packetSize; i++)
                {
                    tagPACKETS packet = new tagPACKETS();
                    // The index goes in through btn because getPackets takes only the device id
                    // and this struct.
                    packet.btn = i;
                    int iRet = PPE640_getPackets(DEVICE_TYPE_ID.PPE640_DEVICE, ref packet);
                    // The timestamp is fetched for every index, even when the packet read fails,
                    // so the free call further on runs on each pass.
                    IntPtr inkPointTimeStr = PPE640_GetInkPointTime(DEVICE_TYPE_ID.PPE640_DEVICE, i);
                    // Skipped packets make the list shorter than GetSize. For example, 5 packets
                    // with index 2 failing give 4 elements.
                    if (iRet == 0)
                    {
                        Ink ink = new Ink();
                        ink.pressure = packet.Press;
                        ink.x = packet.X;
                        ink.y = packet.Y;
                        ink.bStrokeEnd = packet.bStrokeEnd;
                        ink.Time = Marshal.PtrToStringAnsi(inkPointTimeStr);
                        list.Add(ink);
                    }
                    PPE640_FreeInkPointTime(DEVICE_TYPE_ID.PPE640_DEVICE, inkPointTimeStr);
                }

                string json = JsonConvert.SerializeObject(list);
                list.Clear();
                return json;
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
            return "";
        }


        public override void SetPenWidth(int width)
        {
            // Casting to uint keeps the bits, so -1 arrives as 4294967295. The same applies to
            // style and color values.
            PPE640_SetPenWidth(DEVICE_TYPE_ID.PPE640_DEVICE, (uint)width);
        }
        public override void SetPenStyle(int style)
        {
            PPE640_SetPenStyle(DEVICE_TYPE_ID.PPE640_DEVICE, (uint)style);
        }

        public override void SetPenColor(int R, int G, int B)
        {
            PPE640_SetPenColor(DEVICE_TYPE_ID.PPE640_DEVICE, (uint)R, (uint)G, (uint)B);
        }

        /// <summary>
        /// type goes on as the native format. The string is copied before the native buffer is
        /// freed, and a zero pointer gives null.
        /// </summary>
        public override string Encode(int type)
        {
            IntPtr iEncodeContent = PPE640_PacketsBase64Encode(DEVICE_TYPE_ID.PPE640_DEVICE, type);
            string encode = Marshal.PtrToStringAnsi(iEncodeContent);
            PPE640_PacketsBase64EncodeFree(DEVICE_TYPE_ID.PPE640_DEVICE, iEncodeContent);
            return encode;
        }

        /// <summary>
        /// The request path is always taken relative to the Personal folder. For example,
        /// "sig\a.png" becomes "&lt;Personal&gt;\sig\a.png" and is accepted, while "..\a.png"
        /// resolves outside that folder and returns null before any native call, leaving
        /// g_decodeFilePath unchanged.
        /// </summary>
        public override string Decode(int type, string encodeString, string path)
        {
            StringBuilder strEncode = new StringBuilder(encodeString);
            string personalFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            StringBuilder SaveFileStr = new StringBuilder(personalFolder + "\\" + path);
            if (!IsInsideFolder(personalFolder, SaveFileStr.ToString()))
            {
                return null;
            }
            g_decodeFilePath = SaveFileStr.ToString();
            // The native return code is not read, so the steps below run even if decoding fails.
            PPE640_Base64Decode(DEVICE_TYPE_ID.PPE640_DEVICE, (uint)type, strEncode, SaveFileStr);

            // Only type 6 produces JSON; every other type returns null after the native decode has
            // run.
            if (type == 6)
            {
                string json = "";
                List<NoPressureInk> list = new List<NoPressureInk>();
                int totalPackets = PPE640_GetTotalDecodePacketsNumber(DEVICE_TYPE_ID.PPE640_DEVICE);
                try
                {
                    for (int i = 0; i < totalPackets; i++)
                    {
                        int nX = PPE640_GetDecodePacketsData(DEVICE_TYPE_ID.PPE640_DEVICE, i, 1);
                        int nY = PPE640_GetDecodePacketsData(DEVICE_TYPE_ID.PPE640_DEVICE, i, 2);
                        int nPenDown = PPE640_GetDecodePacketsData(DEVICE_TYPE_ID.PPE640_DEVICE, i, 3);
                        NoPressureInk data = new NoPressureInk();
                        data.x = nX;
                        data.y = nY;
                        // bStrokeEnd takes the third field as a flag: any nonzero value counts as
                        // true.
                        data.bStrokeEnd = nPenDown != 0;
                        list.Add(data);
                    }

                    json = JsonConvert.SerializeObject(list);
                    list.Clear();
                }
                catch (Exception e)
                {
                    // On an exception json keeps its last value: "" if serialization never
                    // finished.
                    Debug.WriteLine(e.Message);
                }
                return json;
            }
            return null;
        }

        public override string GetDecodeFilePath()
        {
            return g_decodeFilePath;
        }

        /// <summary>
        /// Resolves both paths with GetFullPath, so ".." segments collapse, and then tests the
        /// prefix without regard to case. The root gets a trailing separator so that "C:\U\Docs2\x"
        /// does not pass for "C:\U\Docs". Invalid paths throw inside GetFullPath and give false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string filePath)
        {
            try
            {
                string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(filePath);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override void About()
        {
            PPE640_AboutBox();
        }

        /// <summary>
        /// Maps an info index to text. Index 1 gives "true" or "false"; 2 and 3 give "min,max"; 4
        /// gives "0,&lt;value&gt;"; 5 and 6 give the text the native call writes into a
        /// 256-character buffer; 7 gives a version string; 8 gives a number. Any other index
        /// returns null.
        /// </summary>
        public override string GetDeviceInfo(int type)
        {
            if (type == 1)
            {
                IntPtr intPtr;
                PPE640_getDeviceInfo(DEVICE_TYPE_ID.PPE640_DEVICE, type, out intPtr);
                if (intPtr.ToInt32() == 0) { return "true"; }
                else { return "false"; }
            }
            else if (type == 2)
            {
                tagPPAXIS axis;
                PPE640_getDeviceInfoPPAXIS(DEVICE_TYPE_ID.PPE640_DEVICE, type, out axis);
                StringBuilder value = new StringBuilder();
                value.AppendFormat("{0},{1}", axis.axMin, axis.axMax);
                return value.ToString();
            }
            else if (type == 3)
            {
                tagPPAXIS axis;
                PPE640_getDeviceInfoPPAXIS(DEVICE_TYPE_ID.PPE640_DEVICE, type, out axis);
                StringBuilder value = new StringBuilder();
                value.AppendFormat("{0},{1}", axis.axMin, axis.axMax);
                return value.ToString();
            }
            else if (type == 4)
            {
                IntPtr intPtr;
                PPE640_getDeviceInfo(DEVICE_TYPE_ID.PPE640_DEVICE, type, out intPtr);
                StringBuilder value = new StringBuilder();
                value.AppendFormat("{0},{1}", 0, intPtr.ToInt32());
                return value.ToString();
            }
            else if (type == 5)
            {
                StringBuilder str = new StringBuilder(256);
                PPE640_getDeviceInfoString(DEVICE_TYPE_ID.PPE640_DEVICE, type, str);
                return str.ToString();
            }
            else if (type == 6)
            {
                StringBuilder str = new StringBuilder(256);
                PPE640_getDeviceInfoString(DEVICE_TYPE_ID.PPE640_DEVICE, type, str);
                return str.ToString();
            }
            else if (type == 7)
            {
                IntPtr intPtr;
                PPE640_getDeviceInfo(DEVICE_TYPE_ID.PPE640_DEVICE, type, out intPtr);
                StringBuilder str = new StringBuilder();
                int n = intPtr.ToInt32();
                // The high 16 bits come first. For example, n = 0x00020005 (131077) gives "2.5".
                str.AppendFormat("{1}.{0}", n & 0xFFFF, (n >> 16) & 0xffff);
                return str.ToString();
            } else if (type == 8)
            {
                IntPtr intPtr;
                // Index 8 queries the native call with -1 rather than with the type, clears the
                // pad, and returns the output pointer value as a decimal string.
                int ClearPad = -1;
                PPE640_getDeviceInfo(DEVICE_TYPE_ID.PPE640_DEVICE, ClearPad, out intPtr);
                PPE640_Clear(DEVICE_TYPE_ID.PPE640_DEVICE);
                return intPtr.ToString();
            }
            return null;
        }

        /// <summary>
        /// Both values are margins sent to the native clip call. Either one negative leaves the
        /// setting untouched; both zero turn blank clipping off. For example, (10, 0) sends flag 1
        /// with margins 10 and 0, and (0, 0) sends flag 0.
        /// </summary>
        public override void SetClip(int width, int height)
        {
            if (width < 0 || height < 0) { return; }
            int clipBlank = Convert.ToInt32(true);
            if (width == 0 && height == 0) { clipBlank = Convert.ToInt32(false); }
            PPE640_SetSaveCenterImageClip(DEVICE_TYPE_ID.PPE640_DEVICE, clipBlank, (uint)width, (uint)height);
        }

        public override string SaveDrawImage(int type, int dpi, string path)
        {
            StringBuilder strPath = new StringBuilder();
            string prefix = path.Substring(0, Math.Min(2, path.Length));
            // A path containing ":\" or starting with "\\" is used as given. Anything else is
            // joined under the Personal folder, so "a.png" becomes "<Personal>\a.png".
            if (path.Contains(":\\") || prefix.CompareTo("\\\\") == 0)
            {
                strPath.Append(path);
            }
            else {
                strPath.Append(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + path);
            }
            // Even a path given as absolute must resolve inside the Personal folder; "D:\a.png"
            // returns null here.
            if (!IsInsideFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal), strPath.ToString()))
            {
                return null;
            }

            // A native result of 0 returns the full path; any other result returns that code as
            // text.
            int iRet = PPE640_SaveDrawingImage(DEVICE_TYPE_ID.PPE640_DEVICE, (uint)type, strPath, dpi);
            if (iRet == 0) { return strPath.ToString(); }
            else { return iRet.ToString(); }
        }

        /// <summary>
        /// The last encoded ink handed out, kept per instance. Since the service holds one
        /// instance, it is shared by every client.
        /// </summary>
        private string lastEncodeContent = "";
        /// <summary>
        /// Encodes the current drawing with format 3. It adds an INK event only when the encoding
        /// is non-null and differs from lastEncodeContent, so repeated polls of an unchanged pad
        /// return "[]". An exception also yields "[]", because the list is serialized after the
        /// catch.
        /// </summary>
        public override string GetInks()
        {
            List<PPSignEvent> eventList = new List<PPSignEvent>();
            DebugWriter.WriteLog("GetInks() : enter...");
            IntPtr iEncodeContent;
            try
            {
                iEncodeContent = PPE640_PacketsBase64Encode(DEVICE_TYPE_ID.PPE640_DEVICE, 3);

                /// 假如取得圖檔的內容，並且為新的內容才加入事件清單中。
                if ((iEncodeContent != IntPtr.Zero) && !Marshal.PtrToStringAnsi(iEncodeContent).Equals(lastEncodeContent))
                {
                    lastEncodeContent = Marshal.PtrToStringAnsi(iEncodeContent);

                    PPSignEvent e = new PPSignEvent();
                    e.type = EventType.INK;
                    e.base64Image = lastEncodeContent;
                    eventList.Add(e);

                    DebugWriter.WriteLog("GetInks() : lastEncodeContent = " + lastEncodeContent);
                }

                // Freed only for a non-zero pointer, and only after the text has been copied
                // above.
                if (iEncodeContent != IntPtr.Zero)
                {
                    PPE640_PacketsBase64EncodeFree(DEVICE_TYPE_ID.PPE640_DEVICE, iEncodeContent);
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }

            DebugWriter.WriteLog("GetInks() : eventList count = " + eventList.Count);

            string jsonStr = JsonConvert.SerializeObject(eventList);
            eventList.Clear();
            return jsonStr;
        }

        /// <summary>
        /// The buffer holds 11 characters and the result is cut to at most 10. A shorter ID is
        /// returned as written, and an empty one as "".
        /// </summary>
        public override string PadID()
        {
            StringBuilder padID = new StringBuilder(11);
            PPE640_GetHWPadID(DEVICE_TYPE_ID.PPE640_DEVICE, padID);
            return padID.ToString().Substring(0, Math.Min(10, padID.Length));

        }

        /// <summary>
        /// The native status value is returned unchanged and written to the debug log.
        /// </summary>
        public override int GetDeviceConfirmOrCancelKeyStatus()
        {
            int nKeyStatus = PPE640_GetDeviceConfirmOrCancelKeyStatus(DEVICE_TYPE_ID.PPE640_DEVICE);
            DebugWriter.WriteLog("GetDeviceConfirmOrCancelKeyStatus() : nKeyStatus = " + nKeyStatus);
            return nKeyStatus;
        }

        /// <summary>
        /// Applies the same path rules as SaveDrawImage: an absolute path is used as given, a
        /// relative one goes under Personal, and either must resolve inside Personal or null is
        /// returned. A native result of 0 returns the path; any other result returns the code as
        /// text.
        /// </summary>
        public override string SaveDrawVideo(int type, int fpsIndex, string path)
        {
            StringBuilder strPath = new StringBuilder();
            string prefix = path.Substring(0, Math.Min(2, path.Length));
            if (path.Contains(":\\") || prefix.CompareTo("\\\\") == 0)
            {
                strPath.Append(path);
            }
            else
            {
                strPath.Append(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + path);
            }
            if (!IsInsideFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal), strPath.ToString()))
            {
                return null;
            }

            int iRet = PPE640_SaveDrawingVideo(DEVICE_TYPE_ID.PPE640_DEVICE, type, fpsIndex, strPath);
            if (iRet == 0) { return strPath.ToString(); }
            else { return iRet.ToString(); }
        }

        /// <summary>
        /// Wraps the native video data in a one-element JSON list, recording its length in
        /// characters. A zero pointer gives "[]", as does an exception.
        /// </summary>
        public override string GetDrawingVideoBase64Data()
        {
            List<PPSignEvent> eventList = new List<PPSignEvent>();
            DebugWriter.WriteLog("GetDrawingVideoBase64Data() : enter...");
            IntPtr iEncodeContent;
            try
            {
                iEncodeContent = PPE640_GetDrawingVideoBase64Data(DEVICE_TYPE_ID.PPE640_DEVICE);
                if (iEncodeContent != IntPtr.Zero)
                {
                    string strEncodeContent = Marshal.PtrToStringAnsi(iEncodeContent);

                    PPSignEvent e = new PPSignEvent();
                    e.type = EventType.INK;
                    e.base64Image = strEncodeContent;
                    e.base64ImageLength = strEncodeContent.Length;
                    eventList.Add(e);
                    DebugWriter.WriteLog("GetDrawingVideoBase64Data() : data size = " + strEncodeContent.Length);
                }
                else {
                    DebugWriter.WriteLog("GetDrawingVideoBase64Data() : iEncodeContent==IntPtr.Zero !");
                }
                
                if (iEncodeContent != IntPtr.Zero)
                {
                    PPE640_FreeDrawingVideoBase64Data(DEVICE_TYPE_ID.PPE640_DEVICE, iEncodeContent);
                }
                
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }

            DebugWriter.WriteLog("GetDrawingVideoBase64Data() : eventList count = " + eventList.Count);

            string jsonStr = JsonConvert.SerializeObject(eventList);
            eventList.Clear();
            return jsonStr;
        }

        /// <summary>
        /// A native result of 0 maps to "true"; anything else maps to "false".
        /// </summary>
        public override string EnableSaveVideoData(bool bEnable)
        {
            int iRet = PPE640_EnableSaveVideoData(DEVICE_TYPE_ID.PPE640_DEVICE, bEnable);
            if (iRet != 0)
            {
                return "false";
            }
            return "true";
        }

        /// <summary>
        /// Copies the SVG data and then frees the native buffer. A zero pointer gives null, and
        /// that pointer is still passed to the free call.
        /// </summary>
        public override string GetSVGImageBase64Data()
        {
            IntPtr iEncodeContent = PPE640_GetSVGImageBase64Data(DEVICE_TYPE_ID.PPE640_DEVICE);

            String encode = Marshal.PtrToStringAnsi(iEncodeContent);

            PPE640_FreeSVGImageBase64Data(DEVICE_TYPE_ID.PPE640_DEVICE, iEncodeContent);

            return encode;
        }
    }
}
