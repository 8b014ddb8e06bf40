namespace PldConfigurator.Shared
{
    /// <summary>
    /// Chart defaults: font size, margin, plot height, X and Y axis limits, and the most points a
    /// chart keeps.
    /// </summary>
    public sealed class ConstantTable
    {
        public static readonly ConstantTable Values = new ConstantTable();

        public double GetDoubleA() => 14;     // font size
        public double GetDoubleB() => 10;     // margin
        public double GetDoubleC() => 500;    // plot height
        public double GetDoubleD() => 0;      // X axis minimum
        public double GetDoubleE() => 2500;   // X axis maximum
        public double GetDoubleF() => -1.1;   // Y axis minimum
        public double GetDoubleG() => 1.1;    // Y axis maximum
        public int GetInt() => 5000;          // most points a chart keeps
    }
}
