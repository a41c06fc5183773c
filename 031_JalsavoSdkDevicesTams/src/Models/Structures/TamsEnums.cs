/*
 * Two enums whose members take implicit int values counting up from zero, so each member's place
 * in the list fixes its number.
 */
namespace Jalsavo.Sdk.Devices.Tams.Models.Structures;

public enum SURFACETYPE
{
  SURFNONE,
  CCOAT,
  ECOAT,
  RMAT,
  INTERIOR,
  MAX_SURFACETYPE
};



public enum QCALGOTYPE
{
  NO_ALGO_TYPE,
  CC_TAMS_STD,
  CC_RENAULT,
  CC_WS_BANDS,
  CC_O_ROUGH,
  CC_CURVATURE_K,
  CC_TEXTURE_T,
  CC_TENSION,
  EC_RM_TAMS_STD,
  EC_RM_VW_STD,
  EC_RM_GM_STD,
  EC_RM_O_ROUGH,
  EC_RM_WS_BANDS,
  EC_RM_CURVATURE_K,
  EC_RM_TEXTURE_T,
  EC_RM_ORI_STD,
  EC_RM_DAIMLER,
  IN_TAMS_STD,
  IN_VW_STD,
  MAX_QC_ALGO_TYPE,
  /// <summary>
  /// These follow MAX_QC_ALGO_TYPE, so they take values 20 to 23 while MAX_QC_ALGO_TYPE itself is
  /// 19.
  /// </summary>
  IN_KM_1,
  IN_KM_2,
  IN_KM_3,
  IN_KM_4
};
