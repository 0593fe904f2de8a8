/*
 * Scanner-specific equipment model on top of EquipmentSpecificModel; Model_No defaults to 4695 and
 * is shown under the "Model Number" category.
 */
using System.ComponentModel;
using System.Windows;
using Aurora.Api;
using IxdaTec.Views;

using WeldingCommon.Models;
using WeldingCommon.Settings;       
using WeldingCommon.Utils;
using WeldingCommon.Views;

namespace IxdaTec.Models
{
    public class EquipmentSpecificModel_PrismaticScanner : EquipmentSpecificModel, IModelItem
    {
        [Category("Model Number")]
        public int Model_No { get; set; } = 4695;

    }

    
}
