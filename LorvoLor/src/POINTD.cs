/*
 * Holds a 2D point as a mutable pair of double coordinates.
 */
namespace LorvoLor {
	public struct POINTD {
		public double X, Y;

		public POINTD(double x, double y) {
			this.X = x;
			this.Y = y;
		}
	}
}
