/*
 * Shape shared by result objects: read-only source and module identifiers, plus a settable batch,
 * measurement index and creation time.
 */
using System;

namespace Jalsavo.Sdk.Devices.Business.Models
{
    public interface IResultDto
    {
        string SourceId { get; }
        
        string ModuleId { get; }

        string Batch { get; set; }

        int MeasurementIndex { get; set; }

        DateTime DateCreated { get; set; }
    }
}
