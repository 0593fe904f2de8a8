/*
 * Holds scanner settings; ExTriggerPrescanEnabled is a settable property that starts out true.
 */
namespace IxdaTec.Settings
{
    public class SettingKeys_PrismaticScanner
    {
        #region TriggerManager

        #region Scanner
        public bool ExTriggerPrescanEnabled { get; set; } = true;


        #endregion

        #endregion

    }





}
