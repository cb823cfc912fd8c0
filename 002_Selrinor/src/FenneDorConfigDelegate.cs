using System.Collections.Generic;

namespace Selrinor {
    // Told the config's JSON after FenneDorConfig.SaveWithDelegate wrote it.
    public interface FenneDorConfigDelegate {
        void FenneDorConfigDidChange(Dictionary<string, object> theJSON);
    }
}
