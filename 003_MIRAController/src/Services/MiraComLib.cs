/*
 * Declares the managed side of a native communication library: static P/Invoke entry points, the
 * status constants they return, and the sequential structs they read and write. CreateMiraMaster
 * and CreateMiraReceiver return IntPtr handles, and the master and receiver functions take such a
 * handle as their first argument. The library-wide calls (InitMiraCom, CleanupMiraCom, LastError,
 * GetLibVersion) and the Collect* readers take no handle. Most calls return an int status whose
 * codes the constants name, and pass values back through ref parameters or caller-allocated
 * arrays. Each struct's field order, widths and packing must match the native declaration byte for
 * byte, or the fields are read at the wrong offsets.
 */
using System;
using System.Runtime.InteropServices;

namespace MIRAController.Services
{
    /// <summary>
    /// Holds only static externs, nested enums, constants and structs and keeps no state, so a
    /// native handle from a Create function lives only in whatever calling code stores it.
    /// </summary>
    public class MiraComLib
    {
        /// <summary>
        /// The ip string is marshaled as a null-terminated ANSI char pointer, so characters outside
        /// the ANSI code page do not survive. portnr is a ushort, which limits ports to 0–65535,
        /// and a null native pointer comes back as IntPtr.Zero.
        /// </summary>
        [DllImport("miracomlib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr CreateMiraMaster([MarshalAs(UnmanagedType.LPStr)] string ip, ushort portnr);


        /// <summary>
        /// runLocalServer is an int rather than a bool, so the native side receives exactly the
        /// number passed. LogPath goes across as an ANSI char pointer.
        /// </summary>
        [DllImport("miracomlib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int InitMiraCom([MarshalAs(UnmanagedType.LPStr)] string LogPath, int runLocalServer);
        [DllImport("miracomlib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CleanupMiraCom();
        /// <summary>
        /// LastError and GetLibVersion take no arguments and return plain ints, and neither needs a
        /// master or receiver handle.
        /// </summary>
        [DllImport(@"miracomlib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int LastError();
        [DllImport(@"miracomlib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetLibVersion();

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SwitchOffTx(IntPtr master);


        /// <summary>
        /// A C# bool without MarshalAs is marshaled as a 4-byte Win32 BOOL, so true arrives as 1
        /// and false as 0. The reply here is a 32-bit uint, while the matching getter below uses a
        /// 16-bit UInt16.
        /// </summary>
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetUSBChargingEnabled(IntPtr master, bool enable, ref uint response);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetUSBChargingEnabled(IntPtr master, ref UInt16 response);


        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int DestroyMiraMaster(IntPtr master);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int MiraMasterConnect(IntPtr master);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int MiraMasterReConnectDuringMeasurement(IntPtr master, ref uint response);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetMiraVersion(IntPtr master, int type, ref uint out_ver);

        /// <summary>
        /// path goes across as an ANSI char pointer and target as a plain int.
        /// </summary>
        [DllImport("miracomlib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int UpgradeVersion(IntPtr master, String path, int target);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetMiraVersionInfo(IntPtr master, int type, ref uint out_ver);

        /// <summary>
        /// The table is sent as a flat uint array with its row and column counts beside it, not as
        /// the CShootingTable struct below. With [In, Out], anything the native side writes into
        /// the array is visible to the caller after the call.
        /// </summary>
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SendShootingTable(IntPtr master, int nRows, int nCols, [In, Out] uint[] rows);

        /// <summary>
        /// The caller allocates list and the native side fills it in place. size is passed by
        /// reference, so the native side can both read it and write a value back.
        /// </summary>
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ReceiverList(IntPtr master,
            [In, Out] CReceiverAddr[] list, ref int size);

        /// <summary>
        /// Here the input value comes before the output pointer, the reverse of SetWheelEncoderMode
        /// below. P/Invoke matches arguments by position, so swapping them in a declaration would
        /// pass a number where a pointer is expected.
        /// </summary>
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetChannels(IntPtr master, uint channels, ref uint nrOfChannels);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetChannels(IntPtr master, ref uint nrOfChannels);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int FinalizeSettings(IntPtr master);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int StartMeasurement(IntPtr master, ref uint response);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int StopMeasurement(IntPtr master, ref uint response);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetTrace(IntPtr master, ref uint response);

        /// <summary>
        /// Two separate uint outputs are filled in one call. C# requires both to be definitely
        /// assigned before they can be passed with ref.
        /// </summary>
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetStatus(IntPtr master, ref uint response, ref uint errCode);


        /// <summary>
        /// errorList is a byte buffer the caller allocates. len is a single byte passed by
        /// reference, so any length carried in it lies between 0 and 255.
        /// </summary>
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetError(IntPtr master, [In, Out] byte[] errorList, ref byte len);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int WriteParam(IntPtr master, uint paramArea, ref uint response);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int RunTest(IntPtr master, uint paramArea, ref uint response);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int Reset(IntPtr master, uint reset);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetADCMode(IntPtr master, uint mode);

        /// <summary>
        /// The address is a bare 32-bit uint, not a string like CreateMiraMaster's ip, so the
        /// caller has to pack it into a number. SetMiraControllerIp below takes its address the
        /// same way.
        /// </summary>
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetAcqSwIpAddr(IntPtr master, uint addr, ushort port);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetMiraControllerIp(IntPtr master, uint addr, ref uint response);

        /// <summary>
        /// Each property struct is passed by ref, so the native side receives a pointer to the
        /// caller's struct and reads or writes it in place.
        /// </summary>
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetMasterTraceProperty(IntPtr master, ref CTraceProperty property);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetMasterTraceProperty(IntPtr master, ref CTraceProperty property);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetSubscription(IntPtr master, ref CSubscriptionProperty property);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetSubscription(IntPtr master, ref CSubscriptionProperty property);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetAntennaProperty(IntPtr master, ref CAntennaProperty property);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetAntennaProperty(IntPtr master, ref CAntennaProperty property);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetMasterTriggerProperty(IntPtr master, ref CTriggerProperty property);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetMasterTriggerProperty(IntPtr master, ref CTriggerProperty property);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetWheelProperty(IntPtr master, ref CWheelProperty property);

        /// <summary>
        /// position is a signed Int32, whereas CWheelProperty.wheelPosition is unsigned.
        /// </summary>
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetEncoderPosition(IntPtr master, ref Int32 position);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetWheelProperty(IntPtr master, ref CWheelProperty property);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int Discover(IntPtr master);
	
        /// <summary>
        /// The caller allocates the CBatteryState array, and nrOfBatteries is passed by reference
        /// beside it.
        /// </summary>
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetInitialBatteryState(IntPtr master,
	        [In, Out] CBatteryState[] initialBatteryState, ref uint nrOfBatteries);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetPowerProperty(IntPtr master, ref CPowerProperty property);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetPowerProperty(IntPtr master, ref CPowerProperty property);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetAntennaProductProperty(IntPtr master, ref CAntennaProductProperty property);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetAntennaProductProperty(IntPtr master, ref CAntennaProductProperty property);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetDelayAdjustmentValue(IntPtr master, ref UInt32 delayValue);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetDelayAdjustmentValue(IntPtr master, UInt32 delayValue);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetGpsLockStatus(IntPtr master, ref UInt16 out_ver);
        /// <summary>
        /// The response pointer comes before the mode value here, and the order must stay as the
        /// native export declares it.
        /// </summary>
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetWheelEncoderMode(IntPtr master, ref UInt16 response, uint encoderMode);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetWheelEncoderMode(IntPtr master, ref UInt16 response);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetGpsAntennaForTimeLock(IntPtr master, ref UInt16 response, uint encoderMode);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetGpsAntennaForTimeLock(IntPtr master, ref UInt16 response);



        /// <summary>
        /// Without [In, Out], these blittable arrays are still pinned and passed as pointers to
        /// their first elements. Neither array carries its length across the boundary, so
        /// noOfTuples is the only count the native side receives.
        /// </summary>
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetReceiverSignalProperty(IntPtr receiver, uint noOfTuples, CDelayPeriod[] delayperiod, ClippedSamples[] clippedSamples);

        /// <summary>
        /// The receiver functions below mirror the master ones but take the handle this call
        /// returns. The string parameter is marshaled as ANSI, as with CreateMiraMaster.
        /// </summary>
        [DllImport("miracomlib.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern IntPtr CreateMiraReceiver(string ip, ushort portnr);
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int DestroyMiraReceiver(IntPtr receiver);
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int MiraReceiverConnect(IntPtr receiver);
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetMiraReceiverVersion(IntPtr receiver, int type, ref uint out_ver);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int UpgradeReceiverVersion(IntPtr receiver, String path, int target);

        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetMiraReceiverVersionInfo(IntPtr receiver, int type, ref uint out_ver);

        /// <summary>
        /// [In, Out] on both arrays makes values written by the native side show up in the caller's
        /// arrays. noOfTuples is again the only count passed.
        /// </summary>
        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetReceiverSignalProperty(IntPtr receiver, uint noOfTuples, 
            [In, Out] CDelayPeriod[] delayperiod, [In, Out] ClippedSamples[] clippedSamples);


        [DllImport("MiraComLib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ResetReceiver(IntPtr receiver, uint reset);

        /// <summary>
        /// Codes of the device errors read with CollectReadError (CCollectErrorMsg.value1), as
        /// Models.Firmware numbers them; 100 + n is an error of receiver unit n.
        /// </summary>
        public enum ErrorMessage : uint
        {
            Ok = 0,
            ERROR_RAM = 1,
            ERROR_I2C = 2,
            ERROR_FPGA = 3,
            ERROR_FPGA_BUS = 4,
            ERROR_SPI_FLASH = 5,
            ERROR_ETH = 6,
            ERROR_NO_ADC_CLOCK_LOCK = 7,
            ERROR_PATTERN_BIT_ERROR = 9,
            ERROR_PATTERN_CROSSTALK = 10,
            ERROR_MEASUREMENT = 11,
            ERROR_OVERSPEED_RESYNC = 12,
            ERROR_GPS_INIT = 13,
            BATTERY_LOW = 15,
            /// <summary>
            /// The receiver-unit codes run from 100 to 107, covering eight units. A code of 100 + n
            /// with n above 7 has no named member, and casting it gives an ErrorMessage value
            /// without a name.
            /// </summary>
            ERROR_RX_UNIT_0 = 100,
            ERROR_RX_UNIT_1 = 101,
            ERROR_RX_UNIT_2 = 102,
            ERROR_RX_UNIT_3 = 103,
            ERROR_RX_UNIT_4 = 104,
            ERROR_RX_UNIT_5 = 105,
            ERROR_RX_UNIT_6 = 106,
            ERROR_RX_UNIT_7 = 107
        }

        /// <summary>
        /// Element ids of the additional-data records (see Constants.ELEMENT_*).
        /// </summary>
        public enum MiraMessageID : uint
        {
            /// <summary>
            /// The enum's underlying type is uint, so casting a uint record field to it is a plain
            /// conversion with no range check.
            /// </summary>
            CBATTERY_LEVEL_MESSAGE = 0x98
        }

        /// <summary>
        /// Data classes a subscription asks for; one bit each in CSubscriptionProperty.bitVector.
        /// </summary>
        [Flags]
        public enum MiraClassIdentifier : uint
        {
            /// <summary>
            /// Because of [Flags], members combine with |: CDATA_GPS_POSITION | CDATA_GPS_NMEA is 8
            /// | 16 = 24, and ToString then prints both names.
            /// </summary>
            CDATA_LOG_PACK = 1 << 0,
            CDATA_LOG_ELEMENT = 1 << 1,
            CDATA_LOG_DIR_DEG = 1 << 2,
            CDATA_GPS_POSITION = 1 << 3,
            CDATA_GPS_NMEA = 1 << 4,
            CMIRA_MASTER = 1 << 5
        }

        /// <summary>
        /// CSubscriptionProperty.op: 0 sets the subscription, 1 adds to it, 2 removes from it.
        /// </summary>
        public enum UpdateOp
        {
            SUBSCRIPTION_SET = 0
        }

        /// <summary>
        /// Success is 0 and the failures are negative. WARING_PENDING_DATA is negative too, so a
        /// plain "result &lt; 0" test treats it like an error.
        /// </summary>
        public const int NO_ERROR = 0;
        public const int ERROR_SOCKET = -1;
        public const int ERROR_INIT_MIRACOM = -2;
        public const int ERROR_INIT_MIRACOM_RUNNING = -3;
        public const int ERROR_INVALID_ARG = -7;
        public const int WARING_PENDING_DATA = -8;


        /// <summary>
        /// NET_NO_ANSWER is positive (0x2DD), unlike every other non-OK NET code, so a test for
        /// negative results misses it. NET_SEND_OK and NO_ERROR share the value 0.
        /// </summary>
        public const int NET_SEND_OK = 0;
        public const int NET_NO_ANSWER = 0x2DD;
        public const int NET_ERR_SEND = -1;
        public const int NET_ERR_RESP = -4;
        public const int NET_ERR_NOT_CREATED = -5;
        public const int NET_ERR_NOT_CONNECTED = -6;

        public const int GPS_LOCKED = 1;
        public const int GPS_UNLOCKED = 0;


        /// <summary>
        /// Declared uint because 0xCCCCCCCC is larger than int.MaxValue, so it would not compile as
        /// an int constant. It can be compared directly with the uint response outputs.
        /// </summary>
        public const uint RESPONSE_UNKNOWN_COMMAND = 0xCCCCCCCC;


        /// <summary>
        /// Three UInt16 fields make 6 bytes with no padding, and each count is limited to 0–65535.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CTraceProperty
        {
	        public UInt16 nSamples;     //* Number of samples per trace
            public UInt16 nStacks;      //* Number of traces in stacked trace
	        public UInt16 nRuns;        //* Number of stacked traces in each run
        }

        /// <summary>
        /// Under default sequential alignment, op sits at offset 0 followed by three padding bytes,
        /// bitVector starts at 4 and rate at 8, for 12 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CSubscriptionProperty
        {
	        public byte op;         // 0, set, 1 add, 2 remove
	        public UInt32 bitVector; // PositionPoll      1   0x00000001   
	                                // StatusPoll        2   0x00000002
	                                // GeoPositionPoll   4   0x00000004
	                                // InfoPoll          8   0x00000008
	                                // DataPoll                    16  0x00000010
	                                // ErrorPoll                32  0x00000020

	        public UInt16 rate;     //Interval per seconds
        }


        /// <summary>
        /// Worked units: separation 12800 at 1/128 mm is 100 mm, and transFreq 500 at 1 kHz
        /// resolution is 500 kHz.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CAntennaProperty
        {
	        public UInt32 separation;      // Separation between the tx and rx antennas
	                                // with 1/128 mm resolution
	        public UInt32 transFreq;       // The centre frequency of the transmitter pulse with
	                                // 1kHz resolution
	        public UInt32 antennaFreq;     // The frequency chosen by MIRA with 1kHz resolution
        }

        /// <summary>
        /// Default alignment puts triggerSource at 0, triggerCond at 4, mode at 8 and dir at 9,
        /// padded to 12 bytes. Reordering the fields changes these offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CTriggerProperty
        {
	        public byte triggerSource;
	        public UInt32 triggerCond;
	        public byte mode;	// 0= free run, 1= wheel pulse, 2= external trigger
	        public sbyte dir;
        }

        /// <summary>
        /// At 1/128 mm resolution, a wheelPosition of 640 is 5 mm. All three fields are 32 bits
        /// wide, even those that hold a 0/1 choice.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CWheelProperty
        {
	        public UInt32 wheelPosition;    //The current position in mm with 1/128
	                                        // resolution
	        public UInt32 wheelIntDir;      // 0 = down/forward, 1= up/backward
	        public UInt32 wheelTrigPulse;   // 0= rising edge, 1= falling edge
        }

        /// <summary>
        /// Three bytes with no padding, so n battery states take 3n bytes natively. chargePercent
        /// and isCharging are raw bytes, not bools.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CBatteryState
        {
	        public byte id;     // id number of the cycler, not used
	        public byte chargePercent;
	        public byte isCharging;
        }

        /// <summary>
        /// nBatteryLevel sits at 0 and nPowerState at 4, then three padding bytes, then nPowerLevel
        /// at 8, for 12 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CPowerProperty
        {
	        public UInt32 nBatteryLevel;    // The current battery supply value
	                                        // (0 – 65536)
	        public byte nPowerState;        // 0, from battery, 1 from supply
	        public UInt32 nPowerLevel;      // unknown meaning
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CAntennaProductProperty
        {
	        public UInt32 nSerialNumber;     // 32-bit integer representing serial number
	        public UInt32 nModelId;          // 32-bit integer representing model number
	        public UInt32 nTypeId;           // 32-bit integer representing type label
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CSignalProperty
        {
	        public UInt32 noOfTuples ;
            public ClippedSamples[] ClippedSamples;
            public CDelayPeriod[] delayperiod;

        }
        /// <summary>
        /// Three UInt16 values make 6 bytes with no padding. Arrays of these travel beside
        /// CDelayPeriod arrays in the receiver signal calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ClippedSamples
        {
	        public UInt16 txNo;
	        public UInt16 csch1;
	        public UInt16 csch2;
        }

        /// <summary>
        /// Two UInt16 values make 4 bytes per element.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CDelayPeriod
        {
	        public UInt16 txNo;
	        public UInt16 delayValue;
        }
        /// <summary>
        /// addr sits at 0 and nChannels at 4, followed by three padding bytes, so each element of
        /// the ReceiverList array takes 8 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CReceiverAddr
        {
	        public UInt32 addr;
	        public byte nChannels;
        };

       
        /// <summary>
        /// The Collect* functions take no master or receiver handle. Each record they fill names
        /// its source through ipaddr and channelId instead.
        /// </summary>
        [DllImport("miracomlib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CollectPoll();

        /// <summary>
        /// Int32[] and byte[] are blittable, so the array is pinned and passed as a pointer, and
        /// native writes land in it directly. The 32 and 8 variants differ in sample width, and hdr
        /// is filled through ref.
        /// </summary>
        [DllImport("miracomlib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CollectReadTraceData32(ref CTraceDataRecord hdr, Int32[] traceData);

        [DllImport("miracomlib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CollectReadTraceData8(ref CTraceDataRecord hdr, byte[] traceData);

        /// <summary>
        /// hdr is filled through ref, and data is a pinned Int32 array written in place.
        /// </summary>
        [DllImport("miracomlib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CollectReadAddData(ref CAddDataRecord hdr, Int32[] data);

        [DllImport("miracomlib.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CollectReadError(ref CCollectErrorMsg errmsg);

        /// <summary>
        /// The poll values are the distinct bits 1, 2 and 4, so they can share one int and be
        /// tested with &amp;. For example, 5 has both the trace-data bit and the error bit set.
        /// </summary>
        public const int DATACOLLECT_POLL_TRACEDATA = 1;
        public const int DATACOLLECT_POLL_ADDDATA = 2;
        public const int DATACOLLECT_POLL_ERROR = 4;
        public const int DATACOLLECT_OK = 0;
        /// <summary>
        /// These reuse 0 and -1, which also mean NO_ERROR and ERROR_SOCKET, so a result must be
        /// compared against the constant set belonging to the call that produced it.
        /// </summary>
        public const int DATACOLLECT_ERROR_DATA_EMPTY = -1;


        /// <summary>
        /// Four UInt32 fields are followed by pData at offset 16. In a 64-bit process pData is 8
        /// bytes, for 24 in all; in a 32-bit process it is 4, for 20. The native struct must match
        /// the process bitness.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CTraceDataRecord
        {
	        public UInt32 ipaddr;
	        public UInt32 channelId;
	        public UInt32 pos;
	        public UInt32 nSamples;
            public IntPtr pData;
        }

        /// <summary>
        /// Four UInt32 fields make 16 bytes with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CAddDataRecord
        {
	        public UInt32 ipaddr;
	        public UInt32 elemId;
	        public UInt32 channelId;
	        public UInt32 nElements;
        }

        /// <summary>
        /// Five UInt32 fields make 20 bytes with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CCollectErrorMsg
        {
	        public UInt32 ipaddr;
	        public UInt32 channelId;
	        public UInt32 nElements;
	        public UInt32 value1;
	        public UInt32 value2;
        }

        /// <summary>
        /// Pack = 1 removes all padding: unitId sits at 0, channelId at 1, and the four UInt16
        /// cells at 2 to 9, for 10 bytes per row. ByValArray with SizeConst 4 embeds the cells
        /// inline rather than as a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        public struct CSTRow
        {
            public byte unitId;
            public byte channelId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
	        public UInt16[] cells;
        };

        /// <summary>
        /// There is no StructLayout attribute, but C# structs default to sequential layout. The two
        /// count bytes come first, then four 10-byte CSTRow values embedded inline, for 42 bytes.
        /// </summary>
        public struct CShootingTable
        {
            public byte nRows;
            public byte nColumns;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public CSTRow[] rows;
        }
    }
}
