/*
 * A keyframe: an observable list of property setters tied to one KeyTime.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Animation;

namespace qualavex.agent.net.controls.Animation {
  public class Frame : ObservableCollection<System.Windows.Setter> {
    public KeyTime KeyTime {
      get;
      set;
    }
    public Frame()
      : base() {
    }
  }
}
