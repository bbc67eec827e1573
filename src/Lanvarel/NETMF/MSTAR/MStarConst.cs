/*
 * Describes the packed binary records exchanged as HID reports with the device: report IDs,
 * payload lengths, function codes, status flag words and the request and response types. Every
 * record type uses sequential layout with Pack = 1, so fields are laid out in declaration order
 * with no padding, and inherited fields come before a class's own. A request is built in layers:
 * the Report base takes a report ID, MSTARTK_REPORT adds a one-byte IO type under the FEATURE ID,
 * MSTARTK_STACK_base adds a function code and a parameter-presence word, and each leaf class
 * appends its own arguments. Status, log, printer-status and error records are read back through
 * read-only properties over the same layouts.
 */
using System;
using System.Runtime.InteropServices;

namespace Lanvarel.NETMF.MSTAR
{
    /// <summary>
    /// Only a container: every enum, constant and record type sits inside it, so other code names
    /// them as MStarConst members.
    /// </summary>
    public class MStarConst
    {
        //commands
        public enum MSTAR_TK_COMMAND : uint
        { 
            /// <summary>
            /// Each value is carried as the 32-bit word of an MSTAR_COMMAND, which is sent under
            /// report ID CMD rather than FEATURE.
            /// </summary>
            OPEN_HID  = 1,
            CLOSE_HID = 2,
        };

        //LOG commands
        public enum MSTAR_TK_TEST_CMD : byte
        { 
            AUTOTEST = 1,
        };

        //Report IDs
        internal enum MSTAR_TK_REPORT_ID : byte
        {
            /// <summary>
            /// Each Report subclass in this class passes one of these IDs to its base constructor:
            /// STATUS for the UPOS status report, LOG for the log report, PRINTER_STATUS for the
            /// printer status report, CMD for MSTAR_COMMAND, and FEATURE for MSTARTK_REPORT, which
            /// every stack request and error record derives from.
            /// </summary>
            FEATURE = 0x01,
            INPUT = 0x02,
            OUTPUT = 0x03,
            STATUS = 0x04,
            LOG=0x05,
            CMD = 0x06,
            IO_STATUS = 0x07,
            PRINTER_STATUS = 0x08,
            DBG = 0x09,
        };

        /// <summary>
        /// 0x3F is 63 bytes. The log length also sizes the fixed byte array inside
        /// MSTARTK_LOG_REPORT, so changing it changes that record's marshalled size.
        /// </summary>
        internal const int MSTAR_TK_FEATURE_LENGTH = 0x3F;
        internal const int MSTAR_TK_OUTPUT_LENGTH = 0x3F;
        internal const int MSTAR_TK_INPUT_LENGTH = 0x3F;
        internal const int MSTAR_TK_CMD_LENGTH = 0x3F;
        internal const int MSTAR_TK_STATUS_LENGTH = 0x3F;
        internal const int MSTAR_TK_LOG_LENGTH = 0x3F;
        /// <summary>
        /// Only two bytes, unlike the 63-byte payloads above.
        /// </summary>
        internal const int MSTAR_TK_IO_STATUS_LENGTH = 0x02;
        /// <summary>
        /// Works out to 0x3F + 1 = 64 bytes, one byte longer than any of the payload lengths above.
        /// </summary>
        internal const int MSTAR_TK_REPORT_BUFFER_LEN = MSTAR_TK_LOG_LENGTH + 1;


        //USB device IO types
        internal enum MSTAR_TK_IO_TYPE : byte
        { 
            /// <summary>
            /// Stored as a single byte right after the report header in MSTARTK_REPORT. VOID is
            /// what the parameterless MSTARTK_REPORT constructor uses, REQUEST marks every
            /// MSTARTK_STACK_base_sync, ERROR marks MSTARTK_ERROR, and ASYNC_REQUEST marks every
            /// MSTARTK_STACK_base_async and is the only value IsASync treats as true.
            /// </summary>
            VOID,
            REQUEST,
            RESPONSE,
            ERROR,
            ASYNC_REQUEST,
        };


        //OPOS message
        internal enum MSTAR_TK_OPOS_FN_CODE : byte
        {
            /// <summary>
            /// Members without an explicit value count up from the one before, so unknown is 0,
            /// open is 1 and printRecNotPaid is 15. Inserting or removing a member above an
            /// explicit value shifts the code of every implicit member after it.
            /// </summary>
            unknown,//0
            open,
            printXReport,
            printZReport,
            beginFiscalReceipt,
            endFiscalReceipt,
            printFiscalDocumentLine,
            printFixedOutput,
            printNormal,
            printRecCash,
            printRecItem,
            printRecVoidItem,
            printRecItemAdjustment,
            printRecItemFuel,
            printRecMessage,
            printRecNotPaid,
            /// <summary>
            /// Setting 17 here leaves 16 unassigned, so the next member, printRecRefund, is 18.
            /// </summary>
            printRecPackageAdjustment = 17,
            printRecRefund,
            /// <summary>
            /// Setting 20 leaves 19 unassigned and restarts the count: printRecSubtotalAdjustment
            /// is 21, printRecTotal is 23, setDate is 25, checkHealth is 32 and directIO is 33.
            /// </summary>
            printRecSubtotal = 20,
            printRecSubtotalAdjustment,
            printRecTaxID,
            printRecTotal,
            printRecVoid,
            setDate,
            setHeaderLine,
            setPOSID,
            setStoreFiscalID,
            setTrailerLine,
            setVatTable,
            setVatValue,
            checkHealth,
            directIO,
            getDate,
            printReport,
            beginNonFiscal,
            endNonFiscal,
            resetPrinter,
            clearError,
            setCurrency,
            getVatEntry,
            printDuplicateReceipt,
            getData,
            getTotalizer,
            /// <summary>
            /// Counting on from printRecSubtotal = 20, this member is 45 and verifyItem is 46.
            /// </summary>
            printRecTotal51,
            verifyItem,


            
            
            /// <summary>
            /// These codes count down from the top of the byte range, so they cannot collide with
            /// the implicit sequence above, which ends at 46. Read, Write, the property and
            /// currency-value codes are sent through the async request classes, while PrintLine is
            /// sent as a sync request.
            /// </summary>
            Read = 254,
            Write = 253,
            SetPropertyNum = 252,
            GetPropertyNum = 251,
            PrintLine= 250,
            SetCurrencyVal=249,
            GetCurrencyVal=248,
            test = 255,  //own (unofficial)
       
        }





        /// <summary>
        /// Marshalled layout: a one-byte function code, then an SwUshort error code, then four
        /// SwUlong words. MSTARTK_ERROR embeds it right after its IO type byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct MSTARTK_ERROR_STATE
        {
            public MSTAR_TK_OPOS_FN_CODE Num;
            public SwUshort ErrCode;
            public SwUlong ResultCode;
            public SwUlong ErrorLevel;
            public SwUlong ErrorState;
            public SwUlong ErrorStation;
        };



        /// <summary>
        /// A 16-bit word. Only the two lowest bits of the low byte are defined. Busy, day-opened,
        /// cover and the journal, receipt and slip paper states sit in the high byte.
        /// </summary>
        [Flags] 
        public enum MSTARTK_STATUS_BITS : ushort
        {
            bSlpNearEnd=0x0001,
            
            bTrainingModeActive=0x0002,
            
            /// <summary>
            /// Bits 0x0004 through 0x0080 have no name here, so testing them with HasFlag or a mask
            /// always finds no named state.
            /// </summary>
            bBusy = 0x0100,
            
            bDayOpened = 0x0200,
            
            bCoverOpen = 0x0400,
            
            bJrnEmpty= 0x0800,
            
            bJrnNearEnd = 0x1000,
            
            bRecEmpty = 0x2000,
            
            bRecNearEnd = 0x4000,
            
            bSlpEmpty = 0x8000,
        };


        /// <summary>
        /// Bits with the same names as in MSTARTK_STATUS_BITS use different positions: bCoverOpen
        /// is 0x0100 here but 0x0400 there, and bSlpNearEnd is 0x4000 here but 0x0001 there. A
        /// value of one type therefore cannot be cast to the other and keep its meaning.
        /// </summary>
        [Flags] 
        public enum MSTARTK_PRINTER_STATUS_BITS : ushort
        {
            bCoverOpen = 0x0100,
            
            bJrnEmpty = 0x0200,
            
            bJrnNearEnd = 0x0400,
            
            bRecEmpty = 0x0800,
            
            bRecNearEnd = 0x1000,
            
            bSlpEmpty = 0x2000,
            
            bSlpNearEnd = 0x4000,
        };


        /// <summary>
        /// Five SwUlong words in fixed order: printer state, fiscal receipt type, result code,
        /// extended result code and remaining fiscal memory. The properties convert each word to an
        /// int and then to the matching UPOS.OPOS enum.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MSTARTK_STATUS_REGISERS
        {
            SwUlong _nPrinterState;
            SwUlong _nFiscalReceiptType;
            SwUlong _nResultCode;
            SwUlong _nResultCodeExtended;
            SwUlong _nRemainingFiscalMemory;

            public UPOS.OPOS.PRINTER_STATE PrinterState
            {
              get
              {
                // Converted to int first and then to the enum, so a word the enum does not define
                // still comes back as a numeric enum value rather than failing.
                return (UPOS.OPOS.PRINTER_STATE)(int)_nPrinterState;
              }
            }

            public UPOS.OPOS.RECEIPT_TYPE ReceiptType
            {
                get
                {
                    return (UPOS.OPOS.RECEIPT_TYPE)(int)_nFiscalReceiptType;
                }
            }

            public UPOS.OPOS.ERROR_CODE ResultCode
            {
                get
                {
                    return (UPOS.OPOS.ERROR_CODE)(int)_nResultCode;
                }
            }
            
            public UPOS.OPOS.ERROR_CODE ResultCodeExtended
            {
              get
              {
                return (UPOS.OPOS.ERROR_CODE)(int)_nResultCodeExtended;
              }
            }

            /// <summary>
            /// Returned as a plain int with no enum mapping.
            /// </summary>
            public int RemainingFiscalMemory
            {
                get 
                { 
                   return _nRemainingFiscalMemory;
                }
            }
        };


        /// <summary>
        /// Two bytes of status bits followed directly by the whole register block. The fields are
        /// readonly and only read through the properties, so their contents come from the bytes the
        /// record is filled from.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MSTARTK_UPOS_STATUS
        {
            readonly MSTARTK_STATUS_BITS _bits;
            readonly MSTARTK_STATUS_REGISERS _regs;

            public MSTARTK_STATUS_BITS UPOSBits
            {
                get { return _bits; }
            }

            public MSTARTK_STATUS_REGISERS UPOSRegs
            {
                get { return _regs; }
            }
        };


        /// <summary>
        /// Two words of the same flag type, in the order current status and then mask. Nothing in
        /// this class combines the two.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MSTARTK_PRINTER_STATUS
        {
            readonly MSTARTK_PRINTER_STATUS_BITS _printerStatus;
            readonly MSTARTK_PRINTER_STATUS_BITS _statusMask;

            public MSTARTK_PRINTER_STATUS_BITS PrinterStatus
            {
                get { return _printerStatus; }
            }

            public MSTARTK_PRINTER_STATUS_BITS StatusMask
            {
                get { return _statusMask; }
            }
        };


        /// <summary>
        /// Sent under report ID STATUS. Its only payload is a MSTARTK_UPOS_STATUS, laid out after
        /// the Report base fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_UPOS_STATUS_REPORT : Report
        {
            readonly MSTARTK_UPOS_STATUS _status;

            public MSTARTK_UPOS_STATUS_REPORT()
                :base((byte)MSTAR_TK_REPORT_ID.STATUS)
            {
                // Sets the readonly field to its default value. No other member here assigns it.
                _status = new MSTARTK_UPOS_STATUS();
            }

            public MSTARTK_UPOS_STATUS Status
            {
             get
                  {
                    return _status;
                  }
            }
        };


        /// <summary>
        /// Carries a fixed 63-byte log payload under report ID LOG.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_LOG_REPORT : Report
        {
            /// <summary>
            /// ByValArray with SizeConst embeds exactly MSTAR_TK_LOG_LENGTH bytes inline in the
            /// marshalled record, whatever the array's managed length.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = MSTAR_TK_LOG_LENGTH)]
            byte[] _log;

            public MSTARTK_LOG_REPORT()
                :base((byte)MSTAR_TK_REPORT_ID.LOG)
            {

            }

            /// <summary>
            /// The constructor never allocates _log, so on a newly constructed object this property
            /// returns null until the record has been filled from received bytes.
            /// </summary>
            public byte[] Log
            {
                get { return _log; }
            }
        };



        /// <summary>
        /// Sent under report ID PRINTER_STATUS with a MSTARTK_PRINTER_STATUS as its only payload.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_PRINTER_STATUS_REPORT : Report
        {
            MSTARTK_PRINTER_STATUS _printerStatus;
            
              public MSTARTK_PRINTER_STATUS_REPORT()
                :base((byte)MSTAR_TK_REPORT_ID.PRINTER_STATUS)
            {

            }


            public MSTARTK_PRINTER_STATUS Status
            {
                get { return _printerStatus; }
            }
        };


        
        //commom timestamp structure
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct MSTARTK_DATE_TIME
        {
             /// <summary>
             /// Five single bytes in year, month, day, hour, minute order, five bytes in all with
             /// no seconds field.
             /// </summary>
             readonly byte _year;
             readonly byte _month;
             readonly byte _day;
             readonly byte _hour;
             readonly byte _min;


            public MSTARTK_DATE_TIME(DateTime value)
            {
                // The year is reduced modulo 1000 and then truncated to a byte. For example 2012 %
                // 1000 = 12, and the conversion below adds 2000 back. The round trip gives the
                // same year for 2000 through 2255.
                _year=(byte)(value.Year % 1000);
                _month=(byte)value.Month;
                _day=(byte)value.Day;
                _hour=(byte)value.Hour;
                _min=(byte)value.Minute;
            }

            /// <summary>
            /// A record left at all zeros has month 0 and day 0, which the DateTime constructor
            /// rejects with ArgumentOutOfRangeException. Any month, day, hour or minute byte
            /// outside the DateTime ranges fails the same way.
            /// </summary>
            public static explicit operator DateTime(MSTARTK_DATE_TIME value)
            { 
                // The stored year byte holds the year less 2000, so a value of 12 builds year
                // 2012. Seconds are always zero because the record carries no seconds field.
                return new DateTime(2000 + value._year, value._month, value._day, value._hour, value._min, 0);         
            }

            /// <summary>
            /// Because this conversion is implicit, request classes can assign a DateTime straight
            /// to a MSTARTK_DATE_TIME field, as setDate and printReportByDate do. A time of
            /// 14:35:59 is stored as hour 14, minute 35, and its seconds are lost.
            /// </summary>
            public static implicit operator MSTARTK_DATE_TIME(DateTime value)
            {
                return new MSTARTK_DATE_TIME(value);
            }
        };



        

       /// <summary>
       /// A property index followed by its numeric value, two SwUlong words. It is a mutable struct
       /// so that MSTARTK_STACK_PropertyNum can set both parts in place.
       /// </summary>
       [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct MSTARTK_OPOS_PROPERTY_NUM
        {
            SwUlong _propIndex;
            SwUlong _number;

            public int PropIndex
            {
                get { return _propIndex; }
                set { _propIndex = value; }
            }

            public int Number
            {
                get { return _number; }
                set { _number = value; }
            }
        };


        /// <summary>
        /// First and last property index, two SwUlong words, exposed read-only.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct MSTARTK_OPOS_PROPERTY_RANGE
        {
            readonly SwUlong _propIndexFirst;
            readonly SwUlong _propIndexLast;

            public int First
            {
                get { return _propIndexFirst; }
            }

            public int Last
            {
                get { return _propIndexLast; }
            }
        };


        //MStar TK firmware version
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTAR_TK_VERSION
        {
            //sample "Apr  4 2012 09:16:48"
            const int FW_COMPILE_DATE_TIME_LENGTH = 24;


            /// <summary>
            /// Laid out as version byte, sub-version byte, SwUshort build number and a fixed-size
            /// text field.
            /// </summary>
            Byte _version;
            Byte _subVersion;
            SwUshort _build;
            /// <summary>
            /// ByValTStr reserves exactly 24 characters inline. The marshaller truncates longer
            /// text so that the terminating null still fits, and the sample text above fits with
            /// room to spare.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FW_COMPILE_DATE_TIME_LENGTH)]
            string _buildDateTime;

            public Version Value
            {
                get
                {
                    // Each component is unsigned, so none can be negative. The fourth component is
                    // always 0.
                    return new Version(_version, _subVersion, _build, 0);
                }
            }

            public string DateTime
            {
                get { return _buildDateTime; }
            }
        };



        //**************************Commands****

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTAR_COMMAND : Report
        {
            /// <summary>
            /// The command enum is stored as a 32-bit word under report ID CMD, and Cmd converts it
            /// back through uint. The stored value therefore always matches the constructor
            /// argument.
            /// </summary>
            readonly SwUlong _cmd;

            public MSTAR_COMMAND(MSTAR_TK_COMMAND cmd)
                :base((byte)MSTAR_TK_REPORT_ID.CMD)
            {
                _cmd = (uint)cmd;
            }

            public MSTAR_TK_COMMAND Cmd
            {
                get { return (MSTAR_TK_COMMAND)(uint)_cmd; }
            }
        };



        //**************************Main protocol define *************************


        internal enum MSTAR_TK_RW : byte
        {
            /// <summary>
            /// Selects what a Read or Write request targets. It is sent as the first byte of the
            /// MSTARTK_STACK_ReadWrite payload, ahead of the start and length words.
            /// </summary>
            UNKNOWN = 0,
            LPT_PORT=1,
            PROPERTY_NUM=2,
            PROPERTY_RANGE=3,
            STRING=4,
            PAYMENT_LINE=5,
            DEVICE_DESC=6,
            ERROR_DESC=7,
            FN_DESC=8,
            HEADER_LINE=9,
            FLASH=10,
        };



        /// <summary>
        /// Base of every request and response exchanged under report ID FEATURE. Its only field is
        /// the one-byte IO type, which sits between the Report header and any derived fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_REPORT : Report
        {
            /// <summary>
            /// Not readonly, so the Type setter can change a record's role after construction, for
            /// example when a received record is reinterpreted.
            /// </summary>
            MSTAR_TK_IO_TYPE _type;
          
            public MSTARTK_REPORT()
                :this(MSTAR_TK_IO_TYPE.VOID)
            {
                
            }

            public MSTARTK_REPORT(MSTAR_TK_IO_TYPE type)
                :base((byte)MSTAR_TK_REPORT_ID.FEATURE)
            {
                _type = type;
            }

            public MSTAR_TK_IO_TYPE Type
            {
              get { return _type; }
              set
              {
                _type = value;
              }
            }

            /// <summary>
            /// True only for ASYNC_REQUEST. REQUEST, RESPONSE, ERROR and VOID all give false.
            /// </summary>
            public bool IsASync
            {
              get { return Type == MSTAR_TK_IO_TYPE.ASYNC_REQUEST; }
            }
        };



        /// <summary>
        /// A FEATURE report whose IO type is ERROR, followed by an embedded MSTARTK_ERROR_STATE.
        /// Each property reads one field of that state.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_ERROR : MSTARTK_REPORT
        {
            /// <summary>
            /// Not assigned by any constructor here, so it holds its default until the record is
            /// filled from received bytes.
            /// </summary>
            MSTARTK_ERROR_STATE _state;
           
              public MSTARTK_ERROR()
                  :base(MSTAR_TK_IO_TYPE.ERROR)
              {

              }

             public MSTARTK_ERROR_STATE State { get { return _state; } }

              public MSTAR_TK_OPOS_FN_CODE Num 
              { 
               get { return _state.Num;} 
              }

              public ushort ErrorCode 
              { 
               get { return _state.ErrCode;} 
              }

              public uint ResultCode 
              { 
                get { return _state.ResultCode;} 
              }

              public uint ErrorLevel 
              { 
                get { return _state.ErrorLevel;} 
              }

              public uint ErrorState 
              { 
                get { return _state.ErrorState;} 
              }

              public uint ErrorStation 
              { 
               get { return _state.ErrorStation;} 
              }
        
        };



        /// <summary>
        /// Common header of every stack request: after the IO type come a one-byte function code
        /// and an SwUlong word, Rc, that holds parameter-presence bits in its low end and item
        /// flags in its high bits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_base : MSTARTK_REPORT
        {
            /// <summary>
            /// Readonly and fixed by the constructor, so a request object can never change which
            /// function it asks for.
            /// </summary>
            readonly MSTAR_TK_OPOS_FN_CODE _num;
            SwUlong _nRc;

            /// <summary>
            /// Gives function code unknown and IO type VOID.
            /// </summary>
            protected MSTARTK_STACK_base()
                : this(MSTAR_TK_OPOS_FN_CODE.unknown, MSTAR_TK_IO_TYPE.VOID)
            {
            }

            /// <summary>
            /// Builds Rc from the string arguments. Each string shifts the word left by one bit and
            /// then sets bit 0 if the string is not String.Empty, so the first string ends up in
            /// the highest of these bits. A null array makes foreach throw NullReferenceException,
            /// and a null element counts as present because it differs from String.Empty.
            /// </summary>
            protected MSTARTK_STACK_base(MSTAR_TK_OPOS_FN_CODE fnCode , MSTAR_TK_IO_TYPE type, string[] strparams )
                : this(fnCode, type)
            {
                _nRc = 0;
                foreach(string param in strparams)
                {
                // Worked example for {"a", "", "b"}: "a" gives 0 then 1, "" shifts to 2, "b"
                // shifts to 4 and sets bit 0 for 5 (binary 101). This matches PARAM3 and PARAM1 in
                // MSTAR_TK_ITEM_FLAG.
                _nRc <<= 1;
                if (param!=String.Empty)
                    _nRc |= 0x0001;
                }
            }

            /// <summary>
            /// Constructors that chain here without strparams never compute any presence bits, so
            /// Rc keeps the field's default.
            /// </summary>
            protected MSTARTK_STACK_base(MSTAR_TK_OPOS_FN_CODE fnCode, MSTAR_TK_IO_TYPE type)
                : base(type)
            {
                _num = fnCode;
            }

            /// <summary>
            /// Returns the whole word, so presence bits and flag bits come back together.
            /// </summary>
            public int Rc
            {
                get { return _nRc; }
            }

            //this can be used only for compatibility with Pro OPOS (moneet rule)
            public bool IsVoid
            {
              // The VOID flag is the top bit of the same word, so it does not collide with
              // presence bits unless more than 31 strings are shifted in. The setter changes only
              // that bit and leaves every other bit as it was.
              get { return (_nRc & (uint)MSTAR_TK_ITEM_FLAG.VOID) != 0; }
              set
              {
                  if (value) _nRc |= (uint)MSTAR_TK_ITEM_FLAG.VOID;
                  else _nRc &= ~(uint)MSTAR_TK_ITEM_FLAG.VOID;
              }
            }

            public bool IsDoubleWidth
            {
              set
              {
                  // Only has a setter. It sets or clears the DOUBLE_W bit alone and leaves
                  // presence bits and VOID intact.
                  if (value) _nRc |= (uint)MSTAR_TK_ITEM_FLAG.DOUBLE_W;
                  else _nRc &= ~(uint)MSTAR_TK_ITEM_FLAG.DOUBLE_W;
              }
            }


            
            public MSTAR_TK_OPOS_FN_CODE Num
            {
              get { return _num; }
            }
        };

        /// <summary>
        /// Marks its requests with IO type REQUEST. The protected overload is for leaf classes that
        /// pass string arguments, and the public one builds a request with only a function code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_base_sync : MSTARTK_STACK_base
        {
            
            protected MSTARTK_STACK_base_sync(MSTAR_TK_OPOS_FN_CODE fnCode, string[] strparams)
                : base(fnCode, MSTAR_TK_IO_TYPE.REQUEST, strparams)
            {
            }


           public MSTARTK_STACK_base_sync(MSTAR_TK_OPOS_FN_CODE fnCode)
              : base(fnCode, MSTAR_TK_IO_TYPE.REQUEST)
           {
          
           }
                    
          
        };

        /// <summary>
        /// Marks its requests with IO type ASYNC_REQUEST. Only the Read/Write, property-number and
        /// currency-value requests derive from it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_base_async : MSTARTK_STACK_base
        {           
            public MSTARTK_STACK_base_async(MSTAR_TK_OPOS_FN_CODE fnCode)
                : base(fnCode, MSTAR_TK_IO_TYPE.ASYNC_REQUEST)
            {

            }
        };


        /// <summary>
        /// A request with no payload beyond the common header. The same holds for the X and Z
        /// report, fiscal document line, message, tax ID, void, POS ID, VAT table, print line,
        /// duplicate receipt, reset, clear error and end non-fiscal requests.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_open : MSTARTK_STACK_base_sync
        {
            public MSTARTK_STACK_open()
                : base(MSTAR_TK_OPOS_FN_CODE.open)
            {

            }
        };


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printXReport : MSTARTK_STACK_base_sync
        {

            public MSTARTK_STACK_printXReport()
                : base(MSTAR_TK_OPOS_FN_CODE.printXReport)
            {

            }
        };



       [StructLayout(LayoutKind.Sequential, Pack = 1)]
       internal class MSTARTK_STACK_printZReport : MSTARTK_STACK_base_sync
        {

            public MSTARTK_STACK_printZReport()
                : base(MSTAR_TK_OPOS_FN_CODE.printZReport)
            {

            }
        };


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printFiscalDocumentLine : MSTARTK_STACK_base_sync
        {

            public MSTARTK_STACK_printFiscalDocumentLine()
                : base(MSTAR_TK_OPOS_FN_CODE.printFiscalDocumentLine)
            {

            }
        };


        /// <summary>
        /// Appends two SwUlong words after the header, document type then line number. The
        /// parameterless constructor leaves both at their defaults.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printFixedOutput : MSTARTK_STACK_base_sync
        {
            SwUlong _documentType;
            SwUlong _lineNumber;

            public MSTARTK_STACK_printFixedOutput()
                : base(MSTAR_TK_OPOS_FN_CODE.printFixedOutput)
            {

            }
            
            public MSTARTK_STACK_printFixedOutput(int DocumentType,int LineNumber)
                :this()
            {
                _documentType = DocumentType;
                _lineNumber = LineNumber;
            }
        };



        /// <summary>
        /// Appends one SwUlong station word.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printNormal : MSTARTK_STACK_base_sync
        {
            SwUlong _station;

            public MSTARTK_STACK_printNormal()
                : base(MSTAR_TK_OPOS_FN_CODE.printNormal)
            {

            }
            
            
            public MSTARTK_STACK_printNormal(int station)
                :this()
            {
             _station=station;
            }
        };



        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecCash : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// A single BcdUint amount, appended after the header.
            /// </summary>
            BcdUint _amount;

            public MSTARTK_STACK_printRecCash()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecCash)
            {

            }
           
           public MSTARTK_STACK_printRecCash(BcdUint  amount)
            :this()
           {
              _amount=amount;
           }
        };





        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecItem : MSTARTK_STACK_base_sync
        {
            
            /// <summary>
            /// Field order gives the byte order on the wire: price, quantity, VAT info, then unit
            /// price. Reordering these fields changes the record the device receives.
            /// </summary>
            BcdUint _price;
            BcdUint _quantity;
            SwUlong _vatInfo;
            BcdUint _unitPrice;
            

            public MSTARTK_STACK_printRecItem()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecItem)
            {

            }


            /// <summary>
            /// Chains to the strparams base so that Rc gets presence bits for the descriptive
            /// strings, then fills the payload fields.
            /// </summary>
            public MSTARTK_STACK_printRecItem(BcdUint price, BcdUint quantity, int vatInfo,  BcdUint unitPrice, string [] strparams)
                : base(MSTAR_TK_OPOS_FN_CODE.printRecItem,strparams)
            {
                _price=price;
                _quantity=quantity;
                _vatInfo=vatInfo;
                _unitPrice=unitPrice;
            }
        };



       


        /// <summary>
        /// Payload in order: amount, quantity, adjustment type, adjustment and VAT info. Unlike
        /// printRecItem it takes no strings, so its Rc carries no presence bits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecVoidItem : MSTARTK_STACK_base_sync
        {
            BcdUint _amount;
            BcdUint _quantity;
            SwUlong _adjustmentType;
            BcdUint _adjustment;
            SwUlong _vatInfo;

            public MSTARTK_STACK_printRecVoidItem()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecVoidItem)
            {

            }
           
           public MSTARTK_STACK_printRecVoidItem(BcdUint amount, BcdUint quantity, int adjustmentType,BcdUint adjustment, int vatInfo)
            :this()
           {
              _amount=amount;
              _quantity=quantity;
              _adjustmentType=adjustmentType;
              _adjustment=adjustment;
              _vatInfo=vatInfo;
            }
        };






        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecItemAdjustment : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// Adjustment type, amount and VAT info, in that byte order.
            /// </summary>
            SwUlong _adjustmentType;
            BcdUint _amount;
            SwUlong _vatInfo;

            public MSTARTK_STACK_printRecItemAdjustment()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecItemAdjustment)
            {

            }
  
 
           public MSTARTK_STACK_printRecItemAdjustment(int adjustmentType, BcdUint amount, int vatInfo, string [] strparams)
              :base( MSTAR_TK_OPOS_FN_CODE.printRecItemAdjustment,strparams)
           {
             _adjustmentType=adjustmentType;
             _amount=amount;
             _vatInfo=vatInfo;
           }
        };




        

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecItemFuel : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// Same layout as printRecItem with one more BcdUint, special tax, after the unit
            /// price.
            /// </summary>
            BcdUint _price;
            BcdUint _quantity;
            SwUlong _vatInfo;
            BcdUint _unitPrice;
            BcdUint _specialTax;


            public MSTARTK_STACK_printRecItemFuel()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecItemFuel)
            {

            }
            
            
            public MSTARTK_STACK_printRecItemFuel(BcdUint price, BcdUint quantity, int vatInfo,  BcdUint unitPrice, BcdUint  specialTax, string [] strparams)
                  : base(MSTAR_TK_OPOS_FN_CODE.printRecItemFuel,strparams)
            {
             _price=price;
             _quantity=quantity;
             _vatInfo=vatInfo;
             _unitPrice=unitPrice;
             _specialTax=specialTax;
            }
        };


        
     	
        
         

         

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecMessage : MSTARTK_STACK_base_sync
        {
            public MSTARTK_STACK_printRecMessage()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecMessage)
            {

            }

            public MSTARTK_STACK_printRecMessage(string [] strparams)
                : base(MSTAR_TK_OPOS_FN_CODE.printRecMessage, strparams)
            {
            }
        };




        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecNotPaid : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// Of the two value constructors, the first leaves Rc without presence bits and the
            /// second builds them from strparams. Both set the same amount.
            /// </summary>
            BcdUint _amount;
            
            public MSTARTK_STACK_printRecNotPaid()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecNotPaid)
            {

            }
            
             public MSTARTK_STACK_printRecNotPaid(BcdUint amount)
                :this()
             {
               _amount=amount;
             }

             public MSTARTK_STACK_printRecNotPaid(BcdUint amount, string [] strparams)
                :base(MSTAR_TK_OPOS_FN_CODE.printRecNotPaid, strparams)
             {
               _amount=amount;
             }
        };



        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecPackageAdjustment : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// One SwUlong adjustment type and no amount field.
            /// </summary>
            SwUlong _adjustmentType;

            public MSTARTK_STACK_printRecPackageAdjustment()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecPackageAdjustment)
            {

            }
   
               public MSTARTK_STACK_printRecPackageAdjustment(int adjustmentType)
                :this()
                 {
                    _adjustmentType=adjustmentType;
                 } 
        }



        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecRefund : MSTARTK_STACK_base_sync
        {
          /// <summary>
          /// Amount and then VAT info, with presence bits built from strparams.
          /// </summary>
          BcdUint _amount;
          SwUlong _vatInfo;

            public MSTARTK_STACK_printRecRefund()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecRefund)
            {

            }
            
             public MSTARTK_STACK_printRecRefund(BcdUint amount, int vatInfo, string [] strparams)
                      :base(MSTAR_TK_OPOS_FN_CODE.printRecRefund,strparams)
                 {
                 _amount=amount;
                 _vatInfo=vatInfo;
                 }
        };





        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecSubtotal : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// A single amount field. No overload here takes strings.
            /// </summary>
            BcdUint _amount;

            public MSTARTK_STACK_printRecSubtotal()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecSubtotal)
            {

            }
            
            public MSTARTK_STACK_printRecSubtotal(BcdUint amount)
                :this()
            {
               _amount=amount;
            }
        };





        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecSubtotalAdjustment : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// Adjustment type, then amount. The two value overloads differ only in whether Rc
            /// receives presence bits.
            /// </summary>
            SwUlong _adjustmentType;
            BcdUint _amount;

            public MSTARTK_STACK_printRecSubtotalAdjustment()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecSubtotalAdjustment)
            {

            }
            
            
            public MSTARTK_STACK_printRecSubtotalAdjustment(int adjustmentType,BcdUint amount)
                 :this()
            {
              _adjustmentType=adjustmentType;
              _amount=amount;
            }

            public MSTARTK_STACK_printRecSubtotalAdjustment(int adjustmentType, BcdUint amount, string [] strparams)
                 :base(MSTAR_TK_OPOS_FN_CODE.printRecSubtotalAdjustment, strparams)
            {
              _adjustmentType=adjustmentType;
              _amount=amount;
            }
        };




        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecTaxID : MSTARTK_STACK_base_sync
        {
            public MSTARTK_STACK_printRecTaxID()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecTaxID)
            {

            }

            public MSTARTK_STACK_printRecTaxID(string [] strparams)
                : base(MSTAR_TK_OPOS_FN_CODE.printRecTaxID, strparams)
            {
            }
        }
        
        
        
        
        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecTotal : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// A one-byte index, then total and payment as BcdUint values.
            /// </summary>
            Byte _index;
            BcdUint _total;
            BcdUint _payment;

            public MSTARTK_STACK_printRecTotal()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecTotal)
            {

            }
           
            
            public MSTARTK_STACK_printRecTotal(Byte index,BcdUint total,BcdUint payment)
                      :this()
               {
            	  _index=index;
            	  _total=total;
            	  _payment=payment;
               }
        }
        
        
        
        


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecTotal51 : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// Same layout as printRecTotal, but payment is a BcdFloat, and it is sent under
            /// function code 45 rather than 23.
            /// </summary>
            Byte _index;
            BcdUint _total;
            BcdFloat _payment;

            public MSTARTK_STACK_printRecTotal51()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecTotal51)
            {

            }
           
            
            public MSTARTK_STACK_printRecTotal51(Byte index,BcdUint total,BcdFloat payment)
                      :this()
               {
            	  _index=index;
            	  _total=total;
            	  _payment=payment;
               }
        }

        


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printRecVoid : MSTARTK_STACK_base_sync
        {
          public MSTARTK_STACK_printRecVoid()
                : base(MSTAR_TK_OPOS_FN_CODE.printRecVoid)
          {

          }
        
        
        public MSTARTK_STACK_printRecVoid(string [] strparams)
               :base(MSTAR_TK_OPOS_FN_CODE.printRecVoid,strparams)
        {
        }
        }




        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_setDate : MSTARTK_STACK_base_sync
        {
           
            /// <summary>
            /// A five-byte MSTARTK_DATE_TIME. Seconds are not sent.
            /// </summary>
            private MSTARTK_DATE_TIME _dateTime;

            public MSTARTK_STACK_setDate()
                : base(MSTAR_TK_OPOS_FN_CODE.setDate)
            {

            }
            
            
            public  MSTARTK_STACK_setDate(DateTime dateTime)
            :this()
            {
              // Uses the implicit DateTime conversion, which packs year % 1000, month, day, hour
              // and minute.
              _dateTime = dateTime;
            }
        };





        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_setVatValue : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// Type, VAT ID and VAT value, in that order.
            /// </summary>
            SwUlong _type;
            SwUlong _vatID;
            BcdUint _vatValue;

            public MSTARTK_STACK_setVatValue()
                : base(MSTAR_TK_OPOS_FN_CODE.setVatValue)
            {

            }
            
            /// <summary>
            /// Forwards with type 0, so this overload sends the same record as calling the
            /// three-argument form with type 0.
            /// </summary>
            public MSTARTK_STACK_setVatValue(int vatID, BcdUint vatValue)
            :this(0, vatID, vatValue)
            {
            }
            
            
            public MSTARTK_STACK_setVatValue(int type, int vatID, BcdUint vatValue)
            :this()
            {
                _type = type;
                _vatID = vatID;
                _vatValue = vatValue;
            }
        };



       






       [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_setPOSID : MSTARTK_STACK_base_sync
        {
            
            public MSTARTK_STACK_setPOSID()
                : base(MSTAR_TK_OPOS_FN_CODE.setPOSID)
            {

            }
            
            
            public  MSTARTK_STACK_setPOSID(string [] strparams)
              :base(MSTAR_TK_OPOS_FN_CODE.setPOSID, strparams)
            {
            }
          
          
          
        
        };

        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_setHeaderLine : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// An SwUlong line number followed by nothing else. The line text is reflected only
            /// through the presence bits in Rc.
            /// </summary>
            SwUlong _nLineNumber;

            public MSTARTK_STACK_setHeaderLine()
                : base(MSTAR_TK_OPOS_FN_CODE.setHeaderLine)
            {

            }
            
            
            public MSTARTK_STACK_setHeaderLine(UInt32 nLineNumber)
                :this()
            {
            _nLineNumber = nLineNumber;
            }

            public MSTARTK_STACK_setHeaderLine(UInt32 nLineNumber, string [] strparams)
                :base(MSTAR_TK_OPOS_FN_CODE.setHeaderLine, strparams)
            {
            _nLineNumber = nLineNumber;
            }
        }


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_setTrailerLine : MSTARTK_STACK_base_sync
        {
            SwUlong _nLineNumber;

            /// <summary>
            /// The only constructor, so a trailer-line request always carries presence bits from
            /// strparams.
            /// </summary>
            public MSTARTK_STACK_setTrailerLine(UInt32 nLineNumber, string [] strparams)
                :base(MSTAR_TK_OPOS_FN_CODE.setTrailerLine, strparams)
            {
            _nLineNumber = nLineNumber;
            }
        }


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_setStoreFiscalID : MSTARTK_STACK_base_sync
        {
            public MSTARTK_STACK_setStoreFiscalID(string [] strparams)
                :base(MSTAR_TK_OPOS_FN_CODE.setStoreFiscalID, strparams)
            {
            }
        }


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_setCurrency : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// One SwUlong with the new currency code.
            /// </summary>
            SwUlong _newCurrency;

            public MSTARTK_STACK_setCurrency(int newCurrency)
                : base(MSTAR_TK_OPOS_FN_CODE.setCurrency)
            {
                _newCurrency = newCurrency;
            }
        }


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_setVatTable : MSTARTK_STACK_base_sync
        {
            public MSTARTK_STACK_setVatTable()
                : base(MSTAR_TK_OPOS_FN_CODE.setVatTable)
            {
            }
        }


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_verifyItem : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// A VAT ID after the header, with presence bits from strparams.
            /// </summary>
            SwUlong _vatID;

            public MSTARTK_STACK_verifyItem(int vatID, string [] strparams)
                :base(MSTAR_TK_OPOS_FN_CODE.verifyItem, strparams)
            {
                _vatID = vatID;
            }
        }




        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_beginFiscalReceipt : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// Bool is this program's own type, not System.Boolean, so its marshalled size comes
            /// from that type's definition.
            /// </summary>
            Bool _printHeader;

            public MSTARTK_STACK_beginFiscalReceipt()
                : base(MSTAR_TK_OPOS_FN_CODE.beginFiscalReceipt)
            {
            }
            
            
            public MSTARTK_STACK_beginFiscalReceipt(bool printHeader)
                :this()
            {
               _printHeader=printHeader;
            }
        };


       [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_endFiscalReceipt : MSTARTK_STACK_base_sync
        {

            /// <summary>
            /// Declared under the same name and type as in beginFiscalReceipt, so both records
            /// append the same layout after the header.
            /// </summary>
            Bool _printHeader;

            public MSTARTK_STACK_endFiscalReceipt()
                : base(MSTAR_TK_OPOS_FN_CODE.endFiscalReceipt)
            {
            }
            
             public MSTARTK_STACK_endFiscalReceipt(bool printHeader)
               :this()
             {
               _printHeader=printHeader;
             }
        };


        
         
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_test : MSTARTK_STACK_base_sync
        {
                /// <summary>
                /// Sent under function code 255, with one SwUlong index.
                /// </summary>
                SwUlong _index;

            public MSTARTK_STACK_test()
                : base(MSTAR_TK_OPOS_FN_CODE.test)
            {

            }
            
            public MSTARTK_STACK_test(UInt32 index)
                :this()
            {
                _index = index;
            }
        };





        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_checkHealth : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// One SwUlong level word.
            /// </summary>
            SwUlong _level;

            public MSTARTK_STACK_checkHealth()
                : base(MSTAR_TK_OPOS_FN_CODE.checkHealth)
            {

            }
            
             public MSTARTK_STACK_checkHealth(int level)
                 :this()
             {
               _level=level;
             }
        }
        
        

        
                [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_directIO : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// Command, data, then the two unsigned words, all SwUlong. The command values match
            /// MSTAR_TK_DIRECT_IO_CMD, which is declared as uint.
            /// </summary>
            SwUlong _command;
            SwUlong _data;
            SwUlong _nSta;
            SwUlong _nLen;

            public MSTARTK_STACK_directIO()
                : base(MSTAR_TK_OPOS_FN_CODE.directIO)
            {

            }
             
            public MSTARTK_STACK_directIO(int command, int data, uint nSta, uint nLen)
            :this()
           {
            _command = command;
            _data = data;
            _nSta= nSta;
            _nLen= nLen;
           } 
        }
        
            

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_getDate : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// Readonly and left at its default by the parameterless constructor, so Date on such
            /// an object converts an all-zero record.
            /// </summary>
            readonly MSTARTK_DATE_TIME _dateTime;

            public MSTARTK_STACK_getDate()
                : base(MSTAR_TK_OPOS_FN_CODE.getDate)
            {

            }
            
            
            public MSTARTK_STACK_getDate(MSTARTK_DATE_TIME dateTime)
                :this()
            {
              _dateTime=dateTime;
            }

            
            /// <summary>
            /// Uses the explicit conversion, which adds 2000 to the stored year and sets seconds to
            /// 0. An all-zero record throws ArgumentOutOfRangeException here.
            /// </summary>
            public DateTime Date
            {
               get { return (DateTime)_dateTime; } 
            }
        };

        
        
      

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printReport : MSTARTK_STACK_base_sync
        {
            /// <summary>
            /// Report type word. The ByNum and ByDate subclasses append their range fields right
            /// after it.
            /// </summary>
            SwUlong _reportType;

            public MSTARTK_STACK_printReport()
                : base(MSTAR_TK_OPOS_FN_CODE.printReport)
            {

            }
            
            
            public MSTARTK_STACK_printReport(int reportType)
                :this()
            {
              _reportType=reportType;
            }
        }
        
        
        

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printReportByNum : MSTARTK_STACK_printReport
        {
            /// <summary>
            /// Start and end numbers follow the inherited report-type word, because derived fields
            /// come after base fields in sequential layout.
            /// </summary>
            SwUlong _startNum;
            SwUlong _endNum;


            public MSTARTK_STACK_printReportByNum()
                : base()
            {

            }
            
            
            public MSTARTK_STACK_printReportByNum(int reportType, int startNum, int endNum)
             :base(reportType)
            {
              _startNum=startNum;
              _endNum=endNum;
            }
        }
        
        
        


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_printReportByDate : MSTARTK_STACK_printReport
        {
            /// <summary>
            /// Two five-byte date records after the report-type word, each filled through the
            /// implicit DateTime conversion and each without seconds.
            /// </summary>
            MSTARTK_DATE_TIME _startDate;
            MSTARTK_DATE_TIME _endDate;

            public MSTARTK_STACK_printReportByDate()
                : base()
            {

            }
            
            
            public MSTARTK_STACK_printReportByDate(int reportType, DateTime startDate, DateTime endDate)
                 :base(reportType)
            {
                _startDate=startDate;
                _endDate=endDate;
            }
        }
        
        
        
        
        





        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal abstract class MSTARTK_STACK_ReadWrite : MSTARTK_STACK_base_async
        {
            /// <summary>
            /// Device selector byte, then start and length as SwUlong words. Sta and Length expose
            /// the last two but not the device.
            /// </summary>
            MSTAR_TK_RW _device;
            SwUlong _sta;
            SwUlong _length;

            protected MSTARTK_STACK_ReadWrite(MSTAR_TK_OPOS_FN_CODE fnCode)
                : base(fnCode)
            {
                
            }
            
            
            protected MSTARTK_STACK_ReadWrite(MSTAR_TK_OPOS_FN_CODE fnCode, MSTAR_TK_RW device, int sta, int length)
            :this(fnCode)
            {
                _device = device;
                _sta = sta;
                _length = length;
            }


            public int Sta { get { return _sta; } }
            public int Length { get { return _length; } }
        }



        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_Read : MSTARTK_STACK_ReadWrite
        {
            public MSTARTK_STACK_Read()
                :base(MSTAR_TK_OPOS_FN_CODE.Read)
            {
            }
            
            
            public MSTARTK_STACK_Read(MSTAR_TK_RW device, int sta, int length)
                :base(MSTAR_TK_OPOS_FN_CODE.Read, device, sta, length)
            {
            }



          /// <summary>
          /// Sends start 0 and length 0 for the given device.
          /// </summary>
          public MSTARTK_STACK_Read(MSTAR_TK_RW device)
            :this(device, 0, 0)
          {
          }
        }


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_Write : MSTARTK_STACK_ReadWrite
        {
          public MSTARTK_STACK_Write()
                : base(MSTAR_TK_OPOS_FN_CODE.Write)
          {
          }
        
          public MSTARTK_STACK_Write(MSTAR_TK_RW device, int sta, int length)
                :base(MSTAR_TK_OPOS_FN_CODE.Write, device, sta, length)
          {
          }
        }

      
       
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal abstract class MSTARTK_STACK_PropertyNum : MSTARTK_STACK_base_async
        {
            /// <summary>
            /// Embedded inline, so the record carries the property index and value directly after
            /// the Rc word.
            /// </summary>
            MSTARTK_OPOS_PROPERTY_NUM _value;

            protected MSTARTK_STACK_PropertyNum(MSTAR_TK_OPOS_FN_CODE fnCode)
                : base(fnCode)
            {

            }
            
            protected MSTARTK_STACK_PropertyNum(MSTAR_TK_OPOS_FN_CODE fnCode, int propIndex, int number)
            :this(fnCode)
            {
                // This works because _value is a field: the setters change the stored struct in
                // place. If it were read through a property, each setter would change a temporary
                // copy and the record would keep zeros.
                _value.PropIndex=propIndex;
                _value. Number=number;
            }

            public int PropIndex { get { return _value.PropIndex; } }
            public int Number { get { return _value.Number; } }
        };


        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_SetPropertyNum : MSTARTK_STACK_PropertyNum
        {
            public MSTARTK_STACK_SetPropertyNum()
                : base(MSTAR_TK_OPOS_FN_CODE.SetPropertyNum)
            {
            }
            
            public MSTARTK_STACK_SetPropertyNum(int propIndex, int number)
             :base(MSTAR_TK_OPOS_FN_CODE.SetPropertyNum, propIndex, number)
            {
            }

        };


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_GetPropertyNum : MSTARTK_STACK_PropertyNum
        {
            public MSTARTK_STACK_GetPropertyNum()
                : base(MSTAR_TK_OPOS_FN_CODE.GetPropertyNum)
            {
            }
            
             /// <summary>
             /// The value part is sent as 0, because a get request supplies only the index.
             /// </summary>
             public MSTARTK_STACK_GetPropertyNum(int propIndex)
                : base(MSTAR_TK_OPOS_FN_CODE.GetPropertyNum, propIndex, 0)
            {
            }
        };
        

        /// <summary>
        /// Despite its function code sitting in the high range with the async codes, this request
        /// derives from the sync base and is sent as REQUEST.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_PrintLine : MSTARTK_STACK_base_sync
        {
          public MSTARTK_STACK_PrintLine()
            : base(MSTAR_TK_OPOS_FN_CODE.PrintLine)
          {
          }
        };


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_PrintDuplicateReceipt : MSTARTK_STACK_base_sync
        {
          public MSTARTK_STACK_PrintDuplicateReceipt()
            : base(MSTAR_TK_OPOS_FN_CODE.printDuplicateReceipt)
          {
          }
         };


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_resetPrinter : MSTARTK_STACK_base_sync
        {
          public MSTARTK_STACK_resetPrinter()
            : base(MSTAR_TK_OPOS_FN_CODE.resetPrinter)
          {
          }
         };




         [StructLayout(LayoutKind.Sequential, Pack = 1)]
         internal class MSTARTK_STACK_clearError : MSTARTK_STACK_base_sync
        {
          public MSTARTK_STACK_clearError()
            : base(MSTAR_TK_OPOS_FN_CODE.clearError)
          {
          }
         }



        [StructLayout(LayoutKind.Sequential, Pack = 1)]  
        internal class MSTARTK_STACK_endNonFiscal : MSTARTK_STACK_base_sync
        {
           public MSTARTK_STACK_endNonFiscal()
             : base(MSTAR_TK_OPOS_FN_CODE.endNonFiscal)
           {
           }
        }



        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal abstract class MSTARTK_STACK_CurrencyVal : MSTARTK_STACK_base_async
        {
            /// <summary>
            /// Three single bytes, index, state and decimal-point position, then a BcdFloat rate.
            /// All are readonly and set only in the value constructor.
            /// </summary>
            readonly Byte _index;
            readonly Byte _state;
            readonly Byte _dot;
            readonly BcdFloat _rate;

            protected MSTARTK_STACK_CurrencyVal(MSTAR_TK_OPOS_FN_CODE fnCode)
                : base(fnCode)
            {
            }


            protected MSTARTK_STACK_CurrencyVal(MSTAR_TK_OPOS_FN_CODE fnCode, int index, MSTAR_TK_CURRENCY_STATE state, int dot, decimal rate)
                : this(fnCode)
            {
                // Each cast keeps only the low 8 bits in an unchecked context, so an index of 300
                // would be stored as 44.
                _index = (byte)index;
                _state = (byte)state;
                _dot = (byte)dot;
                // The rate goes through BcdFloat both ways, so Rate returns whatever ToDecimal
                // rebuilds from that encoding.
                _rate = new BcdFloat(rate);
            }

            public int Index { get { return _index; } }
            public MSTAR_TK_CURRENCY_STATE State { get { return (MSTAR_TK_CURRENCY_STATE)_state; } }
            public int Dot { get { return _dot; } }
            public decimal Rate { get { return _rate.ToDecimal();} }
        };


        /// <summary>
        /// The two markers are bit complements of each other, 10101010 and 01010101, rather than 1
        /// and 0.
        /// </summary>
        public enum MSTAR_TK_CURRENCY_STATE : byte
        { 
            VALID = 0xAA,
            INVALID = 0x55,
        };



        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_GetCurrencyVal : MSTARTK_STACK_CurrencyVal
        {
            public MSTARTK_STACK_GetCurrencyVal()
                : base(MSTAR_TK_OPOS_FN_CODE.GetCurrencyVal)
            {
            }

             /// <summary>
             /// A get request fills state, dot and rate with INVALID, 0 and 0, so only the index is
             /// meaningful in what it sends.
             /// </summary>
             public MSTARTK_STACK_GetCurrencyVal(int index)
                : base(MSTAR_TK_OPOS_FN_CODE.GetCurrencyVal, index, MSTAR_TK_CURRENCY_STATE.INVALID, 0, 0)
            {
            }
            
             public MSTARTK_STACK_GetCurrencyVal(int index, MSTAR_TK_CURRENCY_STATE state, int dot, decimal rate)
                : base(MSTAR_TK_OPOS_FN_CODE.GetCurrencyVal, index, state, dot, rate)
            {
            }
            
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal class MSTARTK_STACK_SetCurrencyVal : MSTARTK_STACK_CurrencyVal
        {
            public MSTARTK_STACK_SetCurrencyVal()
                : base(MSTAR_TK_OPOS_FN_CODE.SetCurrencyVal)
            {
            }

             public MSTARTK_STACK_SetCurrencyVal( int index, MSTAR_TK_CURRENCY_STATE state, int dot, decimal rate)
                : base(MSTAR_TK_OPOS_FN_CODE.SetCurrencyVal, index, state, dot, rate)
            {
            }
        };
        
        
        
        
        
        /// <summary>
        /// These flags share the Rc word of MSTARTK_STACK_base. The top four bits hold item flags
        /// and the lowest bits hold the presence bits built from strparams.
        /// </summary>
        [Flags]
        internal enum MSTAR_TK_ITEM_FLAG : uint
        {
            VOID=0x80000000,    //rest of entry not processed
            RETRY=0x40000000,
            DOUBLE_W=0x20000000, //size of characters
            DOUBLE_H=0x10000000, //size of characters
            
            /// <summary>
            /// PARAM1 is bit 0, which the strparams loop sets for the last string. With three
            /// strings, PARAM3 refers to the first. For example {"x", "", ""} gives Rc 0x04, which
            /// is PARAM3 alone.
            /// </summary>
            PARAM1=0x01,
            PARAM2=0x02,
            PARAM3=0x04
        };
        
        /// <summary>
        /// Despite the Flags attribute, the values from 1 to 8 are consecutive numbers, so 3
        /// (GET_ERROR) is numerically TEST | GET_FN_PARAM. Compare them for equality rather than
        /// testing bits.
        /// </summary>
        [Flags]
        internal enum MSTAR_TK_DIRECT_IO_CMD : uint
        {
              NONE=0,
              TEST=1,
              GET_FN_PARAM=2,
              GET_ERROR=3,
              PARAM=4,
              END=5,
              FN_DATA=6,
              FN_CODE=7,
              FN_DESC=8,      
              
              /// <summary>
              /// A second group starting at 0x0100. SET_SN through INIT_DESC each add 1 to
              /// PARAMETRIZED, so all of them share that bit.
              /// </summary>
              PARAMETRIZED               = 0x0100,
              SET_SN                     = 0x0101,
              FISC                       = 0x0102,
              EURO_REC                   = 0x0103,
              INIT_DESC                  = 0x0104
        };


        [Flags]
        internal enum MSTAR_TK_DIRECT_IO_CMD_TEST_PARAM : uint
        {
               /// <summary>
               /// Single-bit values, so they can be combined and tested as flags.
               /// </summary>
               PRINT_STRING               = 0x01,
               PRINT_FN_DESC              = 0x02
        };


         [Flags]
         internal enum MSTAR_TK_DIRECT_IO_CMD_SET_SN_PARAM : uint
         {
               SN=0x01,
         };


          [Flags]
          internal enum MSTAR_TK_DIRECT_IO_CMD_FISC_PARAM : uint
          {
               /// <summary>
               /// Five single-bit values from 0x01 to 0x10, so any mix of them fits in the low byte
               /// of a uint.
               /// </summary>
               VAT_ID=0x01,
               REG_NUM=0x02,
               PSW=0x04,
               TITLE=0x08,
               OLD_PSW=0x10
          };

        
         [Flags]
         internal enum MSTAR_TK_DIRECT_IO_CMD_EURO_REC_PARAM : uint
         {
               REC_DATE=0x01
         };
    }
}
