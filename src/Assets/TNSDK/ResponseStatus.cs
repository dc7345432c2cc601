namespace Drasania.Net
{
    /// <summary>
    /// The "result" of a TurboNet response, plus the client's own outcomes (WWW_ERROR, INVALID_RESPONSE).
    /// </summary>
    public enum ResponseStatus
    {
        SUCCESS,
        NO_ERROR,
        FAILED,
        UNKNOWN,
        WWW_ERROR,
        INVALID_RESPONSE,
        INVALID_CREDENTIALS,
        INVALID_ACCESS_TOKEN,
        WRONG_PARAMETERS,
        NO_PERMISSION,
        BELONGS_TO_OTHER_USER,
        USER_MESSAGE,
        OLD_VERSION,
        OLD_SERVER_VERSION,
        MAINTENANCE_ON,
        DEVICE_BANNED,
        DEVICE_NOT_VERIFIED,
        DEVICE_NEW_VERIFICATION_SENT
    }
}
