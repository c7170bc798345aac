using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CH341A_Programmer
{
    /// <summary>
    /// CH347支持的芯片类型
    /// </summary>
    public enum CHIP_TYPE
    {
        /// <summary>
        /// 无效值
        /// </summary>
        NA = 0,
        /// <summary>
        /// CH347T SPI ( 默认支持 SPI[0/1/2/3]，使用SPI[1/2/3]串口需切换固件模式)
        /// CH347F SPI(5线制)
        /// </summary>
        SPI = 1,
        /// <summary>
        /// CH347T I2C
        /// CH347T_A1 I2C
        /// CH347F I2C
        /// </summary>
        I2C = 2,
    };
    /// <summary>
    /// The fields follow each other in this order with no padding, as in SPI_CONFIG.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DEV_INFOR
    {
        public byte iIndex;
        public IntPtr DevHandle;
        public UInt16 BulkOutEndpMaxSize;     // 输出块数据最大包长
        public UInt16 BulkInEndpMaxSize;      // 输入块数据最大包长
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] DevicePath;             // 设备路径
        public byte UsbClass;               // 保留，设备所在 USB 设备上的配置描述符中的接口，在接口描述符中的 bInterfaceClass 成员
        public byte FuncType;               // 保留，设备所在 USB 设备上的配置描述符中的接口，在接口描述符中的 bInterfaceSubClass 成员，一般用于表示接口功能，由厂商定义
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] DeviceID;           // 保留，设备设备的 ID，USB 设备则为设备描述符中的厂商 VID 和产品 PID
        public byte ChipMode;               // 保留，芯片的工作模式，由硬件自动识别得到，每个 USB 设备都有一个芯片模式参数，用于处理硬件兼容性问题，某些特殊需求也可以通过模式区分
        public byte UsbSpeedType;           // 保留，USB 速度类型，00=1.1，01=2.0 全速，02=2.0高速，03=3.0超速
        public byte CH347IfNum;             // 保留，当前 USB 设备工作于 CH347 的接口号，对于 CH347 为 0、1、2、3 分别表示接口 0、1、2、3
        public byte DataUpEndp;             // 保留，CH347 接口的输入所使用的端点号
        public byte DataDnEndp;             // 保留，CH347 接口的输出所使用的端点号
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] ProductString;              // 产品字符串
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] ManufacturerString;         // 厂商字符串
        public UInt32 WriteTimeout;          // USB发送超时，单位 mS
        public UInt32 ReadTimeout;           // USB接收超时，单位 mS
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] FuncDescStr;                // 保留，接口功能描述符
        public byte FirewareVer;                // 固件版本，高字节为主版本号，低字节为副版本号
    }

    /// <summary>
    /// The numeric values 0, 1 and 2 equal the number of sub-address bytes, so do not reorder these
    /// members or give them new values.
    /// </summary>
    public enum I2C_BYTE_ADDRESS
    {
        I2C_0BYTE_ADDR,    /* 芯片无子地址 */
        I2C_1BYTE_ADDR,    /* 芯片1字节地址 */
        I2C_2BYTE_ADDR,    /* 芯片2字节地址 */
    };

    ////SPI command
    public enum SPI_COMMAND
    {
        /// <summary>
        /// NA
        /// </summary>
        NA = 0,
        /// <summary>
        /// Winbound 25Xx
        /// </summary>
        S25XX = 1,
        /// <summary>
        /// Winbound 45Xx
        /// </summary>
        S45XX = 2,
        /// <summary>
        /// 93xx
        /// </summary>
        S95XX = 3,

    };

    /// <summary>
    /// The offsets follow each other with no padding, so each field's width sets the next offset.
    /// Changing one field's type shifts every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct SPI_CONFIG
    {
        // SPI配置,以SPI_MODE0_MSB_FIRST为基准，单线/双线/四线兼容，主要用于串口工具便于线路序参考
        [FieldOffset(0)]
        public Byte iMode;              // 0=Mode0, 1=Mode1, 2=Mode2, 3=Mode3 | 0x80(MSB_FIRST) or 0x00(LSB_FIRST)
        [FieldOffset(1)]
        public Byte iClock;             // CS决定，2bit，输出时钟频率选择：00=60MHz, 01=30MHz, 10=15MHz, 11=7.5MHz
        [FieldOffset(2)]
        public Byte iByteOrder;         // CS决定，1bit，字节传输顺序：0=LSB_FIRST, 1=MSB_FIRST
        /// <summary>
        /// For codes 1 to 7 the delay is 2^(n-1) µs, so code 5 gives 16 µs. Code 0 gives no delay.
        /// </summary>
        [FieldOffset(3)]
        public UInt16 iSpiWriteReadInterval;  // 右移4bit使用，USB单次传输小于46字节时，同步传输时间间隔计数，错开USB读写周期，3bit，微秒级单位：0=0uS,1=1uS,2=2uS,3=4uS,4=8uS,5=16uS,6=32uS,7=64uS
        [FieldOffset(5)]
        public Byte iSpiOutDefaultData; // MISO线上、MOSI、SCS线上输出的默认数据
        [FieldOffset(6)]
        public UInt32 iChipSelect ;     //CS片选控制，[15:0]低有效,高有效，[31]控制设备的操作方式，1: 忽略所有输出片选，不对应片选引脚操作，自行控制CS
        [FieldOffset(10)]
        public Byte CS1Polarity;        // 仅输出模式时有效，用于指定CS1片选为低电平有效还是高电平有效
        [FieldOffset(11)]
        public Byte CS2Polarity;        // 仅输出模式时有效，用于指定CS2片选为低电平有效还是高电平有效
        [FieldOffset(12)]
        public UInt16 iIsAutoDeativeCS;       // 仅输出模式时有效，用于指定命令包执行完是否自动撤消片选
        [FieldOffset(14)]
        public UInt16 iActiveDelay;           // 仅输出模式时有效，用于指定SCS有效后，开始时钟输出前的延时时间，单位uS 0~65535
        [FieldOffset(16)]
        public UInt32 iDelayDeactive;         //仅输出模式时有效，用于指定时钟输出结束后，SCS撤消无效前的延时时间，单位uS 0~65535
    }

    // USB Definitions
    [StructLayout(LayoutKind.Explicit)]
    public struct mUSB_SETUP_PKT
    {
        [FieldOffset(0)]
        public byte mUspReqType;            // 请求类型
        [FieldOffset(1)]
        public byte mUspRequest;            // 请求代码
        [FieldOffset(2)]
        public UInt16 mUspValue;            // 值参数
        [FieldOffset(4)]
        public UInt16 mUspIndex;            // 索引参数
        [FieldOffset(6)]
        public UInt16 mLength;              // 数据阶段的长度
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct mWIN32_COMMAND_USB_SETUP_PKT
    {
        [FieldOffset(0)]
        public UInt32 mFunction;            // 功能代码
        /// <summary>
        /// This shares offset 0 with mFunction, so the status written back on return replaces the
        /// function code. Fill mFunction in again before reusing the struct.
        /// </summary>
        [FieldOffset(0)]
        public Int32 mStatus;              // 返回后表示操作状态, 0=成功, <0为USB错误代码 
        [FieldOffset(4)]
        public UInt32 mLength;              // 传输长度
        [FieldOffset(8)]
        public mUSB_SETUP_PKT mSetupPkt;            // 控制传输请求包
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct mWIN32_COMMAND_mBuffer
    {
        [FieldOffset(0)]
        public UInt32 mFunction;            // 输入时需填入功能代码
        [FieldOffset(0)]
        public Int32 mStatus;              // 返回后表示操作状态, 0=成功, <0为USB错误代码, 返回的实际操作字节数不值这个状态的，当操作超时后实际错误代码为负数
        /// <summary>
        /// On return this holds the actual byte count, so reset it before reusing the struct.
        /// </summary>
        [FieldOffset(4)]
        public UInt32 mLength;              // 在WIN32命令接口中输入时需填入准备操作的字节数，返回后为实际操作的字节数
        /// <summary>
        /// With ByValArray the marshaller needs exactly 32 elements. A shorter array throws when
        /// the struct is marshalled.
        /// </summary>
        [FieldOffset(8)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] mBuffer; // 数据缓冲区
    }

    /// <summary>
    /// Calls into the CH347's vendor library: CH347DLL.DLL on Windows, libCH347DLL.so under Mono.
    /// Only the functions that UsbManager uses are declared.
    /// </summary>
    public class CH347DLL
    {
        [DllImport("CH347DLL.dll")]
        public static extern IntPtr CH347OpenDevice(uint DevI);

        [DllImport("CH347DLL.dll")]
        public static extern bool CH347CloseDevice(uint iIndex);

        [DllImport("CH347DLL.dll")]
        public static extern bool CH347SPI_Init(uint iIndex, ref SPI_CONFIG SpiCfg);

        [DllImport("CH347DLL.dll")]
        public static extern bool CH347SPI_SetChipSelect(uint iIndex, ushort iEnableSelect, ushort iChipSelect, uint iIsAutoDeativeCS, uint iActiveDelay, uint iDelayDeactive);

        [DllImport("CH347DLL.dll")]
        public static extern bool CH347StreamSPI4(uint iIndex, uint iChipSelect, uint iLength, byte[] ioBuffer);

        [DllImport("CH347DLL.dll")]
        public static extern bool CH347I2C_Set(uint iIndex, uint iMode);

        [DllImport("CH347DLL.dll")]
        public static extern bool CH347I2C_SetDelaymS(uint iIndex, uint iDelay);

        [DllImport("CH347DLL.dll")]
        public static extern bool CH347StreamI2C(uint iIndex, uint iWriteLength, byte[] iWriteBuffer, uint iReadLength, byte[] oReadBuffer);
    }
}
