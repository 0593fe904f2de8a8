using Aurora.Api;
using Aurora.Api.Const;
using WeldingCommon;

namespace IxdaTec
{
    class EquipDef
    {
        
    }
}
