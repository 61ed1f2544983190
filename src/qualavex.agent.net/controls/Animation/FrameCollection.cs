/*
 * An observable, ordered list of Frame keyframes that raises change notifications on edits.
 */
using System.Collections.ObjectModel;

namespace qualavex.agent.net.controls.Animation {
  public class FrameCollection : ObservableCollection<Frame> {
    public FrameCollection()
      : base() {
    }
  }
}
