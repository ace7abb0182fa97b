/*
 * Holds a string-to-flag dictionary, created empty by the constructor so callers can add entries
 * without a null check first.
 */
using System.Collections.Generic;

namespace Ixtelin.Installer.UI.ViewModel
{
    public class UpdateRepairRecordService
    {
        private string AppInternalName { get; set; } = string.Empty;

        public UpdateRepairRecordService()
        {
            UpdateRepairRecord = new Dictionary<string, bool>();
        }

        public Dictionary<string, bool> UpdateRepairRecord { get; set; }

        private bool EverUpdateRepair { get; set; }
    }
}
