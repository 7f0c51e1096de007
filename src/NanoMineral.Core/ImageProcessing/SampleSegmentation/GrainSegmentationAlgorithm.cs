/*
 * Lists the grain segmentation methods; Thresholded is the only member.
 */
namespace ImageProcessing.SampleSegmentation
{
    public enum GrainSegmentationAlgorithm
    {
        Thresholded
    }
}
