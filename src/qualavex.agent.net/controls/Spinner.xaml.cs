/*
 * Builds a frame animation from the Line strokes in canvas, with one frame per stroke at
 * one-second steps. In each frame the current stroke is longer and fully opaque, and the strokes
 * around it are shorter or dimmed. Everything is set up once, in the constructor.
 */
using qualavex.agent.net.controls.Animation;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Frame = qualavex.agent.net.controls.Animation.Frame;

namespace qualavex.agent.net.controls
{
    /// <summary>
    /// Interaction logic for Spinner.xaml
    /// </summary>
    public partial class Spinner : UserControl
    {
        public Spinner()
        {
            InitializeComponent();

            KeyTime time = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0));

            int strokeCount = canvas.Children.Count;
            // Every child is cast to Line below, so the canvas must hold only Lines.
            frameAnim.Duration = new Duration(TimeSpan.FromSeconds(strokeCount));

            for (int stroke = 0; stroke < strokeCount; stroke++)
            {
                Frame frame = new Frame();
                frameAnim.Frames.Add(frame);
                frame.KeyTime = time;
                // Each frame starts one second after the previous one, so with 8 strokes the key
                // times run from 0 to 7 s inside the 8 s duration.
                time = KeyTime.FromTimeSpan(time.TimeSpan + TimeSpan.FromSeconds(1));

                // Adding strokeCount keeps the index non-negative, because C# % keeps the sign of the
                // left operand: with stroke=0 and 8 strokes this gives 7 ("nw").
                frame.Add(new Setter(Line.Y2Property, "-14", ((Line)canvas.Children[(stroke + strokeCount - 1) % strokeCount]).Name));
                frame.Add(new Setter(Line.Y2Property, "-16", ((Line)canvas.Children[(stroke + 0) % strokeCount]).Name));
                frame.Add(new Setter(Line.Y2Property, "-14", ((Line)canvas.Children[(stroke + 1) % strokeCount]).Name));

                // Dims the stroke four back, which needs at least four strokes: with three, stroke
                // 0 gives (0+3-4)%3 = -1 and the index fails.
                frame.Add(new Setter(Line.OpacityProperty, "0.2", ((Line)canvas.Children[(stroke + strokeCount - 4) % strokeCount]).Name));
                frame.Add(new Setter(Line.OpacityProperty, "1", ((Line)canvas.Children[(stroke + 0) % strokeCount]).Name));
                frame.Add(new Setter(Line.OpacityProperty, "0.2", ((Line)canvas.Children[(stroke + 1) % strokeCount]).Name));
            }

            // Called only after every frame has been added.
            frameAnim.Render();
        }
    }
}
