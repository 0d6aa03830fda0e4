/*
 * Maps one row of a GLS billing export to a Parcel, with one overload for each of two export
 * layouts, GlsData and GlsDataV2. The first layout carries its surcharge code and amount in the
 * row, always yields one service and marks the parcel as not new. The second layout carries only
 * an article number, which is translated through the default service prices. Rows whose article is
 * unknown get no service, and a mapped code containing "R" marks a return parcel.
 */
using BelteTia.Model;
using BelteTia.ViewModels.csv;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BelteTia.Utilities.Converter
{
    class GlsRowToParcelConverter
    {
        public Parcel ConvertToParcel(GlsData glsData, IEnumerable<ServicePrice> defaultServicePrices)
        {
            // A null row yields a null parcel, not an exception.
            if (glsData == null) return null;
            var services = new ObservableCollection<ParcelService>(){ConvertToParcelService(glsData, defaultServicePrices)};
            return new Parcel
            {
                AdditionalText = glsData.id_nr,
                City = glsData.ort,
                CountryCode = glsData.empf_lkz,
                CustomerNumber = glsData.kd_nr,
                Depot = glsData.depot,
                InvoiceDate = glsData.abrech_dat,
                InvoiceNumber = glsData.rech_nr,
                Name = glsData.name,
                ParcelDate = glsData.pak_dat,
                ParcelNumber = glsData.Paketnummer.ToString(),
                ParcelType = glsData.paket_art,
                ParcelWeight = glsData.abrech_gew,
                ProductNumber = glsData.product_no,
                ParcelServices = services,
                Street = glsData.strasse,
                Zip = glsData.empf_plz,
                IsNewParcel = false
            };
        }

        public Parcel ConvertToParcel(GlsDataV2 glsData, IEnumerable<ServicePrice> defaultServicePrices)
        {
            if (glsData == null) return null;
            var service = ConvertToParcelService(glsData, defaultServicePrices);
            // Return status comes from the mapped service code; when no service is mapped the
            // parcel is not a return.
            var isReturnParcel = service?.Name.Contains("R") ?? false;

            return new Parcel
            {
                AdditionalText = glsData.Referenzen_pro_Paket,
                City = glsData.Empfänger_Ort,
                CountryCode = glsData.Empfänger_Land,
                CustomerNumber = glsData.Gepard_Kundennr,
                Depot = glsData.PickUp_Loc,
                InvoiceDate = glsData.Beleg_Datum,
                InvoiceNumber = glsData.Beleg_Nr,
                Name = glsData.Empfängername,
                ParcelDate = glsData.Datum,
                ParcelNumber = isReturnParcel?glsData.Paketnummer.ToString() + "R": glsData.Paketnummer.ToString(),
                ParcelType = glsData.Artikel_Nr,
                ParcelWeight = glsData.Abr_Gewicht,
                Street = glsData.Empfänger_Straße,
                Zip = glsData.Empfänger_PLZ,
                ParcelServices = service==null? new ObservableCollection<ParcelService>():new ObservableCollection<ParcelService>() { service },
                IsNewParcel = true,
                IsReturnParcel = isReturnParcel
            };
        }

        internal ParcelService ConvertToParcelService(GlsData glsData, IEnumerable<ServicePrice> defaultServicePrices)
        {
            return new ParcelService
            {
                Name = glsData.zuschl_kz,
                GlsPrice = glsData.betrag
            };

        }

        internal ParcelService ConvertToParcelService(GlsDataV2 glsData, IEnumerable<ServicePrice> defaultServicePrices)
        {
            // Picks the first default price whose NewCodes list contains this article number; a
            // null NewCodes list counts as no match.
            var code = defaultServicePrices.FirstOrDefault(x => x.NewCodes?.Contains(glsData.Artikel_Nr)??false)?.Code;
            if (string.IsNullOrEmpty(code)) return null; // if service code not in default prices, we dont consider the service
            // The name stores the internal code, NewCode keeps the raw article number and GlsPrice
            // takes the net amount.
            return new ParcelService
            {
                Name = code,
                NewCode = glsData.Artikel_Nr,
                GlsPrice = glsData.Nettobetrag
            };
        }
    }
}
