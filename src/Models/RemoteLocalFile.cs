/*
 * Names one file and the local and remote directories it moves between.
 */
namespace velvoVel.Models
{
    public class RemoteLocalFile
    {
        public string fileName { get; set; }
        public string localDirectory { get; set; }
        public string remoteDirectory { get; set; }
    }
}
