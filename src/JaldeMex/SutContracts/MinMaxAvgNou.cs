using System;
using System.Runtime.Serialization;

namespace JaldeMex.SutContracts
{
    /// <summary>
    /// Minimum, maximum, average and number of updates of one value; the empty ctor is needed for
    /// xml serializing.
    /// </summary>
    [DataContract]
    public sealed class MinMaxAvgNou
    {
        public MinMaxAvgNou()
        {
        }

        public MinMaxAvgNou(double firstValue)
        {
            this.Min = firstValue;
            this.Max = firstValue;
            this.Avg = firstValue;
            this.NumberOfUpdates = 1;
        }

        [DataMember]
        public double Min { get; set; }
        [DataMember]
        public double Max { get; set; }
        [DataMember]
        public double Avg { get; set; }
        [DataMember]
        public long NumberOfUpdates { get; set; }

        public void TakeNewValue(double value)
        {
            this.Min = Math.Min(this.Min, value);
            this.Max = Math.Max(this.Max, value);
            this.NumberOfUpdates++;
            this.Avg += (value - this.Avg) / this.NumberOfUpdates;
        }
    }
}
