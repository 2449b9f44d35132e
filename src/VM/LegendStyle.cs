/*
 * Legend settings for one chart series; SeriesStyle reads ShowOnLegend and both descriptions to
 * build the series title.
 */
namespace SolsaRel.VM
{
    public class LegendStyle
    {
        public bool ShowOnLegend;
        public bool FrequencyOrder;
        public int ColumnWidth = 10;
        public int DecimalPlaces = 3;
        public string Description = "";
        public string Description2 = "";
    }
}
