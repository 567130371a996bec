namespace Cydatra.Core
{
    public enum PublicOfferStatus { Ok, NotModified, Failed }
}
