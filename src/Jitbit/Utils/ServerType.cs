namespace Jitbit.Utils;

/// <summary>
/// Mailbox protocol (hdPOPServers.Protocol). POP and Exchange are other names of POP3 and EWS.
/// </summary>
public enum ServerType
{
    POP3 = 0,
    IMAP = 1,
    EWS = 2,
    Office365 = 3,
    Office365GCC = 4,
    Office365_S2S = 5,
    POP = POP3,
    Exchange = EWS
}
