/*
 * Names message transport channels; Rpc, Http and Https are aliases with the same values.
 */
namespace Constants
{
    public enum MessengerChannelType
    {
        RPC = 0,
        HTTP = 1,
        HTTPS = 2,
        IPC = 3,
        Rpc = RPC,
        Http = HTTP,
        Https = HTTPS
    }
}
