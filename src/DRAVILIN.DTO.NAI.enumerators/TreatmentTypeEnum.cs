namespace DRAVILIN.DTO.NAI.enumerators
{
    /// <summary>
    /// The treatment that a motivation asks for
    /// </summary>
    public enum TreatmentTypeEnum
    {
        Chemotherapy,
        Radiotherapy,
        Managed
    }
}
