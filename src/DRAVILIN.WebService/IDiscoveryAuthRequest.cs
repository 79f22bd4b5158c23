using System.ServiceModel;

namespace DRAVILIN.WebService
{
    /// <summary>
    /// Discovery's endpoint: its outcome of a treatment plan
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.discovery.co.za/oncologytreatmentplan/v2/")]
    public interface IDiscoveryAuthRequest
    {
        [OperationContract]
        [XmlSerializerFormat]
        DTO.NAI.TreatmentPlanOutcomeResponseAck TreatmentPlan(DTO.NAI.TreatmentPlanOutcomeResponse actionTreatmentPlanOutcomeResponse);
    }
}
