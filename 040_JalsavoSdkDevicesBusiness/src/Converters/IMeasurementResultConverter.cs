/*
 * Contract for converting between a result type and a pair made of measurement meta data and a
 * measurement component. One direction builds or fills a result, and the other splits a result
 * back into meta data and component.
 */
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;

namespace Jalsavo.Sdk.Devices.Business.Converters
{
    public interface IMeasurementResultConverter<TResult>
    {
        TResult ConvertToResult(MeasurementMeta meta, MeasurementComponent component, bool includeFiles = true);

        void ConvertToResult(MeasurementMeta meta, MeasurementComponent component, TResult resultIn);

        MeasurementMeta ConvertToMeasurementMeta(TResult result);

        MeasurementComponent ConvertToMeasurementComponent(TResult result);

        /// <summary>
        /// The flags choose whether meta data and files are filled in, and the bool return reports
        /// the outcome.
        /// </summary>
        bool PopulateResultFromMeasurementComponents(MeasurementComponent measurementComponent, TResult result, bool includingMeta = false, bool includeFiles = true);
    }
}
