/*
 * A right triangle filling its bounds, with the right angle at the top left corner: the corner
 * marker of a sheet. Fill and Stroke are those of any Shape.
 */
using System.Windows.Media;
using System.Windows.Shapes;

namespace Sharp.TouchAndTray.General
{
    public class Triangle : Shape
    {
        public Triangle()
        {
            // The unit triangle below is stretched to the control's size.
            Stretch = Stretch.Fill;
        }

        protected override Geometry DefiningGeometry
        {
            get { return Geometry.Parse("M0,0 L1,0 L0,1 Z"); }
        }
    }
}
