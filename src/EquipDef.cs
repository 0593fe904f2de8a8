/*
 * Declares an empty class with no fields or methods.
 */
using Aurora.Api;
using WeldingCommon;

namespace IxdaTec
{
    class EquipDef
    {
        
    }
}
