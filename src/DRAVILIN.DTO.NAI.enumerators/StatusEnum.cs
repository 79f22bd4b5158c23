namespace DRAVILIN.DTO.NAI.enumerators
{
    /// <summary>
    /// The scheme's decision on one code (ICD10, tariff or nappi) of an authorisation
    /// </summary>
    public enum StatusEnum
    {
        Approved,
        Declined
    }
}
