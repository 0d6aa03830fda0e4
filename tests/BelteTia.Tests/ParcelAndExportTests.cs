/*
 * Checks a service-code merge helper and the FileHelpers record layouts behind the parcel and
 * bookkeeping exports. Each layout test builds a FileHelperEngine over one record type, writes
 * records to a string and then checks that text. The checked text uses semicolon separators,
 * German dates (dd.MM.yyyy) and decimal commas. The new parcel layout is also read back to check
 * the parcel number survives the round trip.
 */
using System;
using BelteTia.ViewModels;
using BelteTia.ViewModels.csv;
using FileHelpers;
using Xunit;

namespace BelteTia.Tests
{
    public class ParcelAndExportTests
    {
        [Fact]
        public void AddCustomService_AddsAOneCharacterCodeOnce()
        {
            // A null service string yields just the new code. Appending "K" to "AB" gives "ABK",
            // and a code already present leaves "AB" unchanged.
            Assert.Equal("K", ParcelsViewModel.AddCustomService(null, "K"));
            Assert.Equal("ABK", ParcelsViewModel.AddCustomService("AB", "K"));
            Assert.Equal("AB", ParcelsViewModel.AddCustomService("AB", "B"));
        }

        [Fact]
        public void BookkeepingLine_IsWrittenInGermanFormats()
        {
            var engine = new FileHelperEngine<CsvExportItem>();
            // Setting HeaderText makes the first output line the field-name header, so the record
            // is at lines[1].
            engine.HeaderText = engine.GetFileHeader();

            var csv = engine.WriteString(new[]
            {
                new CsvExportItem
                {
                    satzart = 0, konto = 200000, gkonto = 4100, belegnr = "2024-0001", belegdatum = new DateTime(2024, 1, 31),
                    buchsymbol = "AR", buchcode = "1", prozent = "20", steuercode = 1, betrag = 1234.5m, steuer = 205.75m, text = "Muster"
                }
            });

            var lines = csv.Split(Environment.NewLine);
            Assert.StartsWith("satzart;konto;gkonto;belegnr;belegdatum", lines[0]);
            // Decimals use a comma without padding (1234.5m becomes 1234,5). The date 2024-01-31
            // becomes 31.01.2024.
            Assert.Equal("0;200000;4100;2024-0001;31.01.2024;AR;1;20;1;1234,5;205,75;Muster", lines[1]);
        }

        [Fact]
        public void NewParcelLayout_ReadsBackTheParcelNumberItWrites()
        {
            var engine = new FileHelperEngine<GlsDataV2>();
            engine.HeaderText = engine.GetFileHeader();

            // Paketnummer 50000000001 is larger than an int can hold, so the round trip shows the
            // number is neither truncated nor reformatted.
            var csv = engine.WriteString(new[] { new GlsDataV2 { Paketnummer = 50000000001, Beleg_Datum = new DateTime(2024, 1, 5), Datum = new DateTime(2024, 1, 5) } });

            Assert.Equal(50000000001, Assert.Single(engine.ReadString(csv)).Paketnummer);
        }

        [Fact]
        public void ParcelLine_IsWrittenInGermanFormats()
        {
            var engine = new FileHelperEngine<CsvExportParcelItem>();

            var csv = engine.WriteString(new[]
            {
                new CsvExportParcelItem { ParcelNumber = "123R", ParcelDate = new DateTime(2024, 1, 5), IgAmount = 4.18m, ServicesAmount = 2.5m, Sum = 6.68m, Services = "2R", IsReturnParcel = 1 }
            });

            // No header is set here, so the whole string is one record. TrimEnd drops the trailing
            // line break so it does not stick to the last field.
            var fields = csv.TrimEnd().Split(';');
            Assert.Equal(("123R", "05.01.2024"), (fields[3], fields[4]));
            Assert.Equal(("4,18", "2R", "2,5", "6,68"), (fields[6], fields[7], fields[9], fields[12]));
            // IsReturnParcel is written as the plain digit 1 at field index 21.
            Assert.Equal("1", fields[21]);
        }
    }
}
