/*
 * Holds the local app category that a new-app list view is built for, fixed at construction.
 */
using Ixtelin.Installer.Core.Models;

namespace Ixtelin.Installer.UI.ViewModel
{
    public class IxtelinNewAppListViewParameter 
    {
        public IxtelinNewAppListViewParameter(IxtelinAppLocalCategory viewType)
        {
            ViewType = viewType;
        }

        /// <summary>
        /// Only the constructor assigns this, so callers outside the class cannot change it.
        /// </summary>
        public IxtelinAppLocalCategory ViewType {  get; private set; }

    }
}
