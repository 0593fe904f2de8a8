/*
 * Holds two MIL image IDs, a success flag, a vision-data folder name and a cell ID.
 */
using Matrox.MatroxImagingLibrary;

namespace IxdaTec.Sequences
{
    public class SeqVisionData_Param
    {
        public MIL_ID originalImageID;
        public MIL_ID overlayImageID;
        public bool IsSuccess;
        public string VisionData_Folder;
        public string CellId;
    }
}
