using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Microsoft.Win32;

namespace SelfHostComponent
{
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

    public struct tagPACKETS
    {
        public int btn;
        public int X;
        public int Y;
        public int Press;
        public bool bStrokeEnd;
    }

    public struct tagPPAXIS
    {
        public int axMin;
        public int axMax;
    }

    public enum EventType
    {
        INK,
        BUTTON_OK,
        BUTTON_CANCEL,
        FP
    }
}
