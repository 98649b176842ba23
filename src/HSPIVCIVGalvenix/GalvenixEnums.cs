using HSUtils;


namespace HSPIVCIVGalvenix
{

    /// <summary>
    /// Each value is a 16-bit policy word, and the named members follow a consistent bit layout.
    /// 0x4000 is set in every member except UNKNOWN. 0x2000 is set only when both Local and Global
    /// PIN are supported. 0x1000 marks OCC activated and 0x0800 marks VCI activated. 0x0400 is set
    /// when the Pairing Code is not required, so it is the reverse of the "_PC" suffix. The low
    /// byte is 0x10 when Local is primary, 0x20 when Global is primary, and 0x00 when Global PIN is
    /// not supported. For example, 0x7810 is 0x4000 + 0x2000 + 0x1000 + 0x0800 + 0x10, which is the
    /// factory default. Clearing 0x0400 from 0x7C10 gives 0x7810, the same policy with the Pairing
    /// Code required. A ushort outside this list can still be cast to the enum, but it will have no
    /// name and no StringValue text. UNKNOWN is 0, so a default or zeroed field reads as UNKNOWN.
    /// Each StringValue joins its lines with "\n", so any code showing it must handle the line
    /// breaks.
    /// </summary>
    public enum GalvenixPinPolicyMode : ushort
	{
        /// <summary>
        /// Unknown Policy Mode
        /// </summary>
        [StringValue("Unknown")] 
        UNKNOWN = 0x0000,
        /// <summary>
        /// Both Local and Global PIN supported, Local is primary, OCC activated, VCI activated, Pairing Code required (default value when the card leaves the factory)
        /// </summary>
        [StringValue("Both Local and Global PIN supported\n" +
	                 "Local is primary\n" +
	                 "OCC activated\n" +
	                 "VCI activated\n" +
	                 "Pairing Code required (Default value when card leaves GALVENIX factory)")]
        GO_LCL_GBL_OCC_VCI_PC = 0x7810,
        /// <summary>
        /// Both Local and Global PIN supported. Local is primary. OCC activated. VCI activated. Pairing Code not required.
        /// </summary>
        [StringValue("Both Local and Global PIN supported\n" +
	                 "local is primary\n" +
	                 "OCC activated\n" +
	                 "VCI activated\n" +
	                 "Pairing Code not required")]
        GO_LCL_GBL_OCC_VCI = 0x7C10,
        /// <summary>
        /// Both Local and Global PIN supported. Local is primary. OCC activated. VCI disabled.
        /// </summary>
        [StringValue("Both Local and Global PIN supported\n" +
	                 "local is primary\n" +
	                 "OCC activated\n" +
	                 "VCI disabled")]
        GO_LCL_GBL_OCC = 0x7010,
        /// <summary>
        /// Both Local and Global PIN supported. Local is primary. OCC disabled. VCI activated. Pairing Code required.
        /// </summary>
        [StringValue("Both Local and Global PIN supported\n" +
	                 "local is primary\n" +
	                 "OCC disabled\n" +
	                 "VCI activated\n" +
	                 "Pairing Code required")]
        GO_LCL_GBL_VCI_PC = 0x6810,
        /// <summary>
        /// Both Local and Global PIN supported. Local is primary. OCC disabled. VCI activated. Pairing Code not required.
        /// </summary>
        [StringValue("Both Local and Global PIN supported\n" +
	                 "local is primary\n" +
	                 "OCC disabled\n" +
	                 "VCI activated\n" +
	                 "Pairing Code not required")]
        GO_LCL_GBL_VCI = 0x6C10,
        /// <summary>
        /// Both Local and Global PIN supported. Local is primary. OCC disabled. VCI disabled.
        /// </summary>
        [StringValue("Both Local and Global PIN supported\n" +
	                 "local is primary\n" +
	                 "OCC disabled\n" +
	                 "VCI disabled")]
        GO_LCL_GBL = 0x6010,
        /// <summary>
        /// Both Local and Global PIN supported. Global is primary. OCC activated. VCI activated. Pairing Code required.
        /// </summary>
        [StringValue("Both Local and Global PIN supported\n" +
	                 "Global is primary\n" +
	                 "OCC activated\n" +
	                 "VCI activated\n" +
	                 "Pairing Code required")]
        GO_GBL_LCL_OCC_VCI_PC = 0x7820,
        /// <summary>
        /// Both Local and Global PIN supported. Global is primary. OCC activated. VCI activated. Pairing Code not required.
        /// </summary>
        [StringValue("Both Local and Global PIN supported\n" +
	                 "Global is primary\n" +
	                 "OCC activated\n" +
	                 "VCI activated\n" +
	                 "Pairing Code not required")]
        GO_GBL_LCL_OCC_VCI = 0x7C20,
        /// <summary>
        /// Both Local and Global PIN supported. Global is primary. OCC activated. VCI disabled.
        /// </summary>
        [StringValue("Both Local and Global PIN supported\n" +
	                 "Global is primary\n" +
	                 "OCC activated\n" +
	                 "VCI disabled")]
        GO_GBL_LCL_OCC = 0x7020,
        /// <summary>
        /// Both Local and Global PIN supported. Global is primary. OCC disabled. VCI activated. Pairing Code required.
        /// </summary>
        [StringValue("Both Local and Global PIN supported\n" +
	                 "Global is primary\n" +
	                 "OCC disabled\n" +
	                 "VCI activated\n" +
	                 "Pairing Code required")]
        GO_GBL_LCL_VCI_PCI = 0x6820,
        /// <summary>
        /// Both Local and Global PIN supported. Global is primary. OCC disabled. VCI activated. Pairing Code not required.
        /// </summary>
        [StringValue("Both Local and Global PIN supported\n" +
	                 "Global is primary\n" +
	                 "OCC disabled\n" +
	                 "VCI activated\n" +
	                 "Pairing Code not required")]
        GO_GBL_LCL_VCI = 0x6C20,
        /// <summary>
        /// Both Local and Global PIN supported. Global is primary. OCC disabled. VCI disabled.
        /// </summary>
        [StringValue("Both Local and Global PIN supported\n" +
	                 "Global is primary\n" +
	                 "OCC disabled\n" +
	                 "VCI disabled")]
        GO_GBL_LCL = 0x6020,
        /// <summary>
        /// Global PIN not supported. OCC activated. VCI activated. Pairing Code required.
        /// </summary>
        [StringValue("Global PIN NOT supported\n" +
	                 "OCC activated\n" +
	                 "VCI activated\n" +
	                 "Pairing Code required")]
        GO_LCL_OCC_VCI_PC = 0x5800,
        /// <summary>
        /// Global PIN not supported. OCC activated. VCI activated. Pairing Code not required.
        /// </summary>
        [StringValue("Global PIN NOT supported\n" +
	                 "OCC activated\n" +
	                 "VCI activated\n" +
	                 "Pairing Code not required")]
        GO_LCL_OCC_VCI = 0x5C00,
        /// <summary>
        /// Global PIN not supported. OCC activated. VCI disabled.
        /// </summary>
        [StringValue("Global PIN NOT supported\n" +
	                 "OCC activated\n" +
	                 "VCI disabled")]
        GO_LCL_OCC = 0x5000,
        /// <summary>
        /// Global PIN not supported. OCC disabled. VCI activated. Pairing Code required.
        /// </summary>
        [StringValue("Global PIN NOT supported\n" +
	                 "OCC disabled\n" +
	                 "VCI activated\n" +
	                 "Pairing Code required")]
        GO_LCL_VCI_PIN = 0x4800,
	}
}
