using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Animation;

namespace qualavex.agent.net.controls.Animation {
  /// <summary>
  /// A storyboard described as frames: at each frame's KeyTime its setters' values take effect on the
  /// named elements. Render turns the frames into one key-frame animation per element and property,
  /// repeated for ever.
  /// </summary>
  public class FrameBasedAnimation : Storyboard {
    public FrameCollection Frames {
      get;
      private set;
    }
    public FrameBasedAnimation()
      : base() {
      this.Frames = new FrameCollection();
    }
    public void Render() {
      this.Children.Clear();
      Dictionary<ObjectPropertyPair, ObjectAnimationUsingKeyFrames> animations = new Dictionary<ObjectPropertyPair, ObjectAnimationUsingKeyFrames>();
      foreach (Frame frame in this.Frames) {
        foreach (Setter setter in frame) {
          ObjectPropertyPair target = new ObjectPropertyPair(setter.TargetName, setter.Property);
          ObjectAnimationUsingKeyFrames animation;
          if (!animations.TryGetValue(target, out animation)) {
            animation = new ObjectAnimationUsingKeyFrames();
            Storyboard.SetTargetName(animation, setter.TargetName);
            Storyboard.SetTargetProperty(animation, new PropertyPath(setter.Property));
            animations.Add(target, animation);
            this.Children.Add(animation);
          }
          // Setter values written as text ("-14") are converted to the property's type.
          object value = setter.Value is string ? TypeDescriptor.GetConverter(setter.Property.PropertyType).ConvertFromInvariantString((string)setter.Value) : setter.Value;
          animation.KeyFrames.Add(new DiscreteObjectKeyFrame(value, frame.KeyTime));
        }
      }
      this.RepeatBehavior = RepeatBehavior.Forever;
    }
    protected override Freezable CreateInstanceCore() {
      return new FrameBasedAnimation();
    }
  }
}
