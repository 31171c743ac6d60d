// Stand-in for the game's post-processing stack (UnityEngine.PostProcessing): the camera's profile
// with the colour grading saturation that the mod sets.
namespace UnityEngine.PostProcessing
{
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile = new PostProcessingProfile();
    }

    public class PostProcessingProfile
    {
        public ColorGradingModel colorGrading = new ColorGradingModel();
    }

    public class ColorGradingModel
    {
        public struct BasicSettings
        {
            public float saturation;
        }

        public struct Settings
        {
            public BasicSettings basic;
        }

        public Settings settings { get; set; } = new Settings { basic = new BasicSettings { saturation = 1f } };
    }
}
