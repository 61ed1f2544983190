/*
 * A key type that pairs a target element name with a dependency property and compares by value, so
 * that equal pairs match in hashed collections.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace qualavex.agent.net.controls.Animation {
  internal class ObjectPropertyPair {
    public string TargetName {
      get;
      set;
    }
    public DependencyProperty TargetProperty {
      get;
      set;
    }
    public ObjectPropertyPair(string targetName, DependencyProperty targetProperty) {
      this.TargetName = targetName;
      this.TargetProperty = targetProperty;
    }
    public override bool Equals(object obj) {
      ObjectPropertyPair o = obj as ObjectPropertyPair;
      if (o == null) {
        return false;
      } else {
        return this.TargetName == o.TargetName && this.TargetProperty == o.TargetProperty;
      }
    }
    /// <summary>
    /// Combines both hashes by XOR, so a null name or property makes this throw.
    /// </summary>
    public override int GetHashCode() { return this.TargetName.GetHashCode() ^ this.TargetProperty.GetHashCode(); }
  }
}
