/*
 * Declares, as abstract members, the operations a signature pad implementation has to supply:
 * opening the device against a window handle and canvas size and closing it again, checking it,
 * clearing and counting ink, setting pen width, style and colour, clipping, encoding and decoding
 * ink, saving images and video, and reporting device information, the pad id and the confirm or
 * cancel key. Most members return strings whose format each implementation defines.
 */
using System;

namespace SelfHostComponent
{
    /// <summary>
    /// What the web service asks of a signature pad; SignObjE640 does it for the PPE640.
    /// </summary>
    public abstract class SignObjInterface
    {
        public abstract bool InitialDevice(int id, IntPtr hWnd, int width, int height);
        public abstract bool IsValid();
        public abstract bool UninitialDevice();
        public abstract void Clear();
        public abstract int GetSize();
        public abstract string GetPointer();
        public abstract void SetPenWidth(int width);
        public abstract void SetPenStyle(int style);
        public abstract void SetPenColor(int R, int G, int B);
        public abstract string Encode(int type);
        public abstract string Decode(int type, string encodeString, string path);
        public abstract string GetDecodeFilePath();
        public abstract void About();
        public abstract string GetDeviceInfo(int type);
        public abstract void SetClip(int width, int height);
        public abstract string SaveDrawImage(int type, int dpi, string path);
        public abstract string GetInks();
        public abstract string PadID();
        public abstract int GetDeviceConfirmOrCancelKeyStatus();
        public abstract string SaveDrawVideo(int type, int fpsIndex, string path);
        public abstract string GetDrawingVideoBase64Data();
        public abstract string EnableSaveVideoData(bool bEnable);
        public abstract string GetSVGImageBase64Data();
    }
}
