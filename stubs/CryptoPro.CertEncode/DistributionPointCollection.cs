// Stand-in for the outside library CryptoPro.CertEncode (not available here): the points of a CDP extension.
using System.Collections;
using System.Collections.Generic;

namespace CryptoPro.CertEncode
{
    public class DistributionPointCollection : IEnumerable<DistributionPoint>
    {
        private readonly List<DistributionPoint> points = new List<DistributionPoint>();

        public int Count
        {
            get { return this.points.Count; }
        }

        public void Add(DistributionPoint point)
        {
            this.points.Add(point);
        }

        public IEnumerator<DistributionPoint> GetEnumerator()
        {
            return this.points.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
