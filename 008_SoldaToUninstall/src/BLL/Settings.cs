/*
 * Exposes a logging switch that is fixed to true; no stored value is read.
 */
namespace SoldaTo.Uninstall.BLL
{
    public class Settings
    {
        public static bool EnableLog
        {
            get
            {
                return true;
            }
        }
    }
}
