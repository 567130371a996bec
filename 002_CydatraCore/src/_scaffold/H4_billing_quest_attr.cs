// TEMPORARY scaffold: delete this file once the real types below are written.
namespace Cydatra.Core {
public class AttributionAppEvent {}
public class AttributionDelivery {}
public class AttributionFirstOpenContext {}
public class AttributionFirstOpenEvent {}
public class AttributionHttpResponse {}
public class AttributionIdentity {}
public class AttributionStore {}
public class AttributionAppEventSlot {}
public class AttributionApiClient {}
public class BillingPlan {}
public class QuestApiException : System.Exception {}
public class QuestCampaign {}
public class QuestCta {}
public class QuestCtaStyle {}
public class QuestField {}
public class QuestLink {}
public class QuestPartStyle {}
public class QuestParticipation {}
public class QuestSnapshot {}
public class QuestStyle {}
public class RetentionOffer {}
public class SupportGate {}
}
