using System;
using Lanvarel.NETMF.MSTAR;

namespace Lanvarel.MSTAR
{
    /// <summary>
    /// 프린터 상태 이벤트 처리 인수
    /// </summary>
    public class PrinterStateEventArgs : EventArgs
    {
        private readonly MStarConst.MSTARTK_PRINTER_STATUS _status;
	    
        /// <summary>
	    /// <see cref="PrinterStateEventArgs"/> 클래스의 인스턴스를 초기화합니다.
	    /// </summary>
        public PrinterStateEventArgs()
        { }

        /// <summary>
        /// The public parameterless constructor leaves the status at its default of zero, so every
        /// flag then reads false.
        /// </summary>
        internal PrinterStateEventArgs(MStarConst.MSTARTK_PRINTER_STATUS status)
        { _status = status; }

        /// <summary>
        /// 영수증 용지가 없습니다
        /// </summary>
        public bool RecEmpty
        {
            // Bit 0x0800 of PrinterStatus; each flag below tests one bit, e.g. status 0x1800 gives
            // both RecEmpty and RecNearEnd true.
            get { return (_status.PrinterStatus & MStarConst.MSTARTK_PRINTER_STATUS_BITS.bRecEmpty) != 0; }         
        }

        /// <summary>
        /// 영수증 용지가 용지 Nearend 센서 단계에 있음을 나타냅니다.
        /// 영수증 용지가 없음으로 바뀔 때까지 인쇄가 계속됩니다.
        /// </summary>
        public bool RecNearEnd
        {
            // Near end still allows printing until the empty bit 0x0800 is set.
            get { return (_status.PrinterStatus & MStarConst.MSTARTK_PRINTER_STATUS_BITS.bRecNearEnd) != 0; }
        }

        /// <summary>
        /// 커버 열려 있음
        /// </summary>
        public bool CoverOpen
        {
            // Cover open is the lowest flag used here, 0x0100; bits below it are not read by this
            // class.
            get { return (_status.PrinterStatus & MStarConst.MSTARTK_PRINTER_STATUS_BITS.bCoverOpen) != 0; }
        }

        /// <summary>
        /// 저널 용지가 없습니다
        /// </summary>
        public bool JrnEmpty
        {
            get { return (_status.PrinterStatus & MStarConst.MSTARTK_PRINTER_STATUS_BITS.bJrnEmpty) != 0; }
        }

        /// <summary>
        /// 잼 부분 끝 감지 기능이 있는 S-46Ld의 Jam Near End 센서를 사용하여 프린터는 잼 종이가 만료 종료되거나 곧 끝날 것인지 감지합니다.
        /// </summary>
        public bool JrnNearEnd
        {
            get { return (_status.PrinterStatus & MStarConst.MSTARTK_PRINTER_STATUS_BITS.bJrnNearEnd) != 0; }
        }

        /// <summary>
        /// 슬립 용지가 없습니다
        /// </summary>
        public bool IsSlpEmpty
        {
            // Slip flags use the top bits 0x2000 and 0x4000; 0x8000 is not read here.
            get { return (_status.PrinterStatus & MStarConst.MSTARTK_PRINTER_STATUS_BITS.bSlpEmpty) != 0; }
        }

        /// <summary>
        /// Slip near end
        /// </summary>
        public bool SlpNearEnd
        {
            get { return (_status.PrinterStatus & MStarConst.MSTARTK_PRINTER_STATUS_BITS.bSlpNearEnd) != 0; }
        }
    }
}
