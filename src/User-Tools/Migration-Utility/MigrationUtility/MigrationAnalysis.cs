/*
 * Holds migration analysis results in a string list that starts empty and can be reassigned only
 * within the class.
 */
using System.Collections.Generic;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.API.Support;

namespace MigrationTool
{
    class MigrationAnalysis
    {
        public List<string> DefaultProcessModelsWithoutSupportFiles { get; private set; }

        public MigrationAnalysis()
        {
            DefaultProcessModelsWithoutSupportFiles = new List<string>();
        }
    }
}
