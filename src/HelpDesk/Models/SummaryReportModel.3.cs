using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace HelpDesk.Models
{
    public partial class SummaryReportModel : ReportByPeriod
    {
        public string ToXml()
        {
            // Invariant culture keeps the text identical on every server locale, so it round-trips
            // through FromXml.
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                // Serializes the concrete type, so inherited ReportByPeriod public members go into
                // the XML too.
                var xmlser = new XmlSerializer(typeof(SummaryReportModel));
                xmlser.Serialize(writer, this);
                return writer.ToString();
            }
        }

        public static SummaryReportModel FromXml(string xml)
        {
            var xmlser = new XmlSerializer(typeof(SummaryReportModel));

            using (var reader = new StringReader(xml))
            {
                // The null-forgiving operator only silences the compiler; a document whose root
                // element is xsi:nil would still yield null here, while malformed XML throws
                // InvalidOperationException.
                return (SummaryReportModel)xmlser.Deserialize(reader)!;
            }
        }
    }
}
