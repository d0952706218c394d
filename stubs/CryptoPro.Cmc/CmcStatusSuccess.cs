// Stand-in for the outside library CryptoPro.Cmc (not available here): the CMC status "success" (0).
namespace CryptoPro.Cmc
{
    public class CmcStatusSuccess : CmcStatusInfo
    {
        public CmcStatusSuccess(BodyPartPath bodyList)
            : base(0, bodyList)
        {
        }
    }
}
