/*
 * Turns a decoded MeasurementResultPacket into a TamsCompositeResultDto in stages, each able to
 * overwrite the one before. Header values come from Init first. Then every public field of the
 * ResultData struct is copied by reflection onto the DTO property of the same name, the spectrum
 * is attached, and project settings are applied. Sentinel strings and a zero count are normalised
 * last, and ConvertAlgoType reduces the numeric algorithm type to a module label. Because later
 * stages win, a project field item replaces the Init batch number, and a ResultData field named
 * like a header property would replace that header value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Tams.Models;
using Jalsavo.Sdk.Devices.Tams.Models.Structures;

namespace Jalsavo.Sdk.Devices.Tams.Business.Converters
{
    public class ResultToMeasurementComponent
    {
        public static TamsCompositeResultDto ConvertResult(MeasurementResultPacket packet)
        {
            // DateCreated takes Date_Time only when it matches yyyy-MM-dd-HH-mm-ss exactly under
            // the invariant culture; any other text, including an empty one, falls back to the
            // local clock at conversion time. Batch and Count are stored as decimal strings, so a
            // count of 0 becomes "0", which the average check below relies on.
            var result = new TamsCompositeResultDto
            {
                InstrumentSn = packet.Init.TAMS_Serial_Number,

                Batch = packet.Init.Batch.ToString(),
                Count = packet.Init.Count.ToString(),
                ModuleId = ConvertAlgoType((int)packet.Init.QC_Algo_Type),
                DateCreated = DateTime.TryParseExact(packet.Init.Date_Time, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var createdAt) ? createdAt : DateTime.Now
            };

            // ResultData is held as object, so its runtime type decides which fields are copied; a
            // null ResultData skips the whole reflection step.
            var initType = packet.ResultData?.GetType();

            if (initType != null)
            {
                // Type.GetFields() returns public fields only, so private struct fields such as
                // the two filter-type fields of ORoughStructure are never copied.
                foreach (var sourceProp in initType.GetFields())
                {
                    // The property list is fetched again for every field and matched ignoring
                    // case, so a field Sa_App would also land on a property spelled SA_APP.
                    var targetProp = typeof(TamsCompositeResultDto).GetProperties()
                        .FirstOrDefault(p => p.Name.Equals(sourceProp.Name, StringComparison.OrdinalIgnoreCase));
                    // Fields with no matching property, or matching a read-only one, are dropped
                    // without notice.
                    if (targetProp != null && targetProp.CanWrite)
                    {
                        var value = sourceProp.GetValue(packet.ResultData);
                        // OTF arrives as float[] but the target property is List<float>;
                        // convert explicitly so SetValue doesn't throw.
                        if (string.Equals(targetProp.Name, nameof(TamsCompositeResultDto.OTF), StringComparison.OrdinalIgnoreCase)
                            && value is float[] otfArray)
                        {
                            targetProp.SetValue(result, otfArray.ToList());
                        }
                        else
                        {
                            // Any other type difference between field and property makes SetValue
                            // throw an ArgumentException, which aborts the whole conversion.
                            targetProp.SetValue(result, value);
                        }
                    }
                }
            }

            // Apply leaves both spectrum properties untouched unless the spectrum has exactly 100
            // finite values that are not all zero.
            TamsDimensionSpectrum.Apply(result, packet.Spectrum);

            // Project settings are read unconditionally, and these two values replace anything the
            // reflection step set.
            result.ProjectSerial = packet.Project.my_car_serial_number;
            result.UCID = packet.Project.ucid;

            result.UserComments = "";
            result.ResultType = "Measurement";
            // Count normally holds Init.Count as text; a count of 0 marks the row as a combined
            // average, otherwise the defaults just set stand.
            if (result.Count == "0")
            {
                result.ResultType = "Average";
                result.UserComments = "Combined Average";
            }
            // The literal not_set is treated as no value and blanked, here and for the batch
            // below.
            if (result.ProjectSerial == "not_set")
                result.ProjectSerial = "";

            // With a field item array present, Batch is replaced by the first item's text, so the
            // Init batch number survives only when the array is null.
            if (packet.Project.my_car_field_item != null)
            {
                result.Batch = packet.Project.my_car_field_item[0].value.ToString();
                if (packet.Project.my_car_field_item[0].value == "not_set")
                    result.Batch = "";

                // Entry i fills FieldTitle(i+1) and missing entries give null; for example three
                // titles set FieldTitle1 to FieldTitle3 and leave FieldTitle4 to FieldTitle15
                // null. Entries past the fifteenth are ignored.
                if (packet.Project.my_car_field_title != null && packet.Project.my_car_field_title.Length > 0)
                {
                    result.FieldTitle1 = packet.Project.my_car_field_title.Length > 0 ? packet.Project.my_car_field_title[0].value : null;
                    result.FieldTitle2 = packet.Project.my_car_field_title.Length > 1 ? packet.Project.my_car_field_title[1].value : null;
                    result.FieldTitle3 = packet.Project.my_car_field_title.Length > 2 ? packet.Project.my_car_field_title[2].value : null;
                    result.FieldTitle4 = packet.Project.my_car_field_title.Length > 3 ? packet.Project.my_car_field_title[3].value : null;
                    result.FieldTitle5 = packet.Project.my_car_field_title.Length > 4 ? packet.Project.my_car_field_title[4].value : null;
                    result.FieldTitle6 = packet.Project.my_car_field_title.Length > 5 ? packet.Project.my_car_field_title[5].value : null;
                    result.FieldTitle7 = packet.Project.my_car_field_title.Length > 6 ? packet.Project.my_car_field_title[6].value : null;
                    result.FieldTitle8 = packet.Project.my_car_field_title.Length > 7 ? packet.Project.my_car_field_title[7].value : null;
                    result.FieldTitle9 = packet.Project.my_car_field_title.Length > 8 ? packet.Project.my_car_field_title[8].value : null;
                    result.FieldTitle10 = packet.Project.my_car_field_title.Length > 9 ? packet.Project.my_car_field_title[9].value : null;
                    result.FieldTitle11 = packet.Project.my_car_field_title.Length > 10 ? packet.Project.my_car_field_title[10].value : null;
                    result.FieldTitle12 = packet.Project.my_car_field_title.Length > 11 ? packet.Project.my_car_field_title[11].value : null;
                    result.FieldTitle13 = packet.Project.my_car_field_title.Length > 12 ? packet.Project.my_car_field_title[12].value : null;
                    result.FieldTitle14 = packet.Project.my_car_field_title.Length > 13 ? packet.Project.my_car_field_title[13].value : null;
                    result.FieldTitle15 = packet.Project.my_car_field_title.Length > 14 ? packet.Project.my_car_field_title[14].value : null;
                }

                // Same index mapping as the titles, for FieldItem1 to FieldItem15; the first item
                // therefore appears both here and in Batch.
                if (packet.Project.my_car_field_item != null && packet.Project.my_car_field_item.Length > 0)
                {
                    result.FieldItem1 = packet.Project.my_car_field_item.Length > 0 ? packet.Project.my_car_field_item[0].value : null;
                    result.FieldItem2 = packet.Project.my_car_field_item.Length > 1 ? packet.Project.my_car_field_item[1].value : null;
                    result.FieldItem3 = packet.Project.my_car_field_item.Length > 2 ? packet.Project.my_car_field_item[2].value : null;
                    result.FieldItem4 = packet.Project.my_car_field_item.Length > 3 ? packet.Project.my_car_field_item[3].value : null;
                    result.FieldItem5 = packet.Project.my_car_field_item.Length > 4 ? packet.Project.my_car_field_item[4].value : null;
                    result.FieldItem6 = packet.Project.my_car_field_item.Length > 5 ? packet.Project.my_car_field_item[5].value : null;
                    result.FieldItem7 = packet.Project.my_car_field_item.Length > 6 ? packet.Project.my_car_field_item[6].value : null;
                    result.FieldItem8 = packet.Project.my_car_field_item.Length > 7 ? packet.Project.my_car_field_item[7].value : null;
                    result.FieldItem9 = packet.Project.my_car_field_item.Length > 8 ? packet.Project.my_car_field_item[8].value : null;
                    result.FieldItem10 = packet.Project.my_car_field_item.Length > 9 ? packet.Project.my_car_field_item[9].value : null;
                    result.FieldItem11 = packet.Project.my_car_field_item.Length > 10 ? packet.Project.my_car_field_item[10].value : null;
                    result.FieldItem12 = packet.Project.my_car_field_item.Length > 11 ? packet.Project.my_car_field_item[11].value : null;
                    result.FieldItem13 = packet.Project.my_car_field_item.Length > 12 ? packet.Project.my_car_field_item[12].value : null;
                    result.FieldItem14 = packet.Project.my_car_field_item.Length > 13 ? packet.Project.my_car_field_item[13].value : null;
                    result.FieldItem15 = packet.Project.my_car_field_item.Length > 14 ? packet.Project.my_car_field_item[14].value : null;
                }
            }

            // Identifier keeps the raw Date_Time text, even when DateCreated fell back to the
            // clock because parsing failed.
            result.Identifier = packet.Init.Date_Time;
            return result;
        }

        /// <summary>
        /// Works on the enum's integer value: CC_WS_BANDS (3) gives HighGloss, EC_RM_DAIMLER (16)
        /// gives LowGloss, and IN_TAMS_STD (17) or NO_ALGO_TYPE (0) fall through to "17" and "0".
        /// </summary>
        private static string ConvertAlgoType(int qcAlgoType)
        {
            // Algorithm types 1-7 are high-gloss, 8-16 low-gloss.
            if (qcAlgoType >= (int)QCALGOTYPE.CC_TAMS_STD && qcAlgoType <= (int)QCALGOTYPE.CC_TENSION)
                return "HighGloss";

            if (qcAlgoType >= (int)QCALGOTYPE.EC_RM_TAMS_STD && qcAlgoType <= (int)QCALGOTYPE.EC_RM_DAIMLER)
                return "LowGloss";

            return qcAlgoType.ToString();
        }
    }
}
