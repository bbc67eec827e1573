namespace Lanvarel.NETMF.MSTAR
{
    /// <summary>
    /// Index of a device string property read through MSTAR_TK_RW.STRING.
    /// </summary>
    internal enum OPOS_DEVICE_PROPERTY
    {
        DESCRIPTION = 1,
    }

    /// <summary>
    /// Property index of the item that closes a PROPERTY_RANGE answer.
    /// </summary>
    internal enum OPOS_OP_CUST_PROPERTY
    {
        END = -1,
    }
}
