/*
 * Holds one run's state: storage lists captured before and after connecting, the newly detected
 * ones, the chosen target, and the answers that DiagEngine.Evaluate reads.
 */
using System.Collections.Generic;
using DiskInfoToolkit;

namespace EasyDiskDiag
{
    public class DiagSession
    {
        public List<Storage> StoragesBeforeConnect { get; set; } = new List<Storage>();
        public List<Storage> StoragesAfterConnect { get; set; } = new List<Storage>();
        public List<Storage> NewlyDetectedStorages { get; set; } = new List<Storage>();
        public Storage TargetStorage { get; set; }
        public Dictionary<string, string> Answers { get; } = new Dictionary<string, string>();
    }
}
