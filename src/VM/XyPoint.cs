/*
 * Holds one chart point as an X,Y pair of doubles; ToString renders it as "X, Y" in the current
 * culture.
 */
namespace SolsaRel.VM
{
    public class XyPoint
    {
        public XyPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
        public virtual string Tag { get; set; }

        public override string ToString()
        {
            return X.ToString() + ", " +  Y.ToString();
        }
    }
}
