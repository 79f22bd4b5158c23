namespace DRAVILIN.DTO.NAI.enumerators
{
    /// <summary>
    /// The scheme's decision on the whole authorisation event
    /// </summary>
    public enum ParStatusEnum
    {
        Approved,
        Declined
    }
}
