namespace Selvivio.Example
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using Buffer = Selvivio.Buffer;
    using SkeletonApi = Selvivio.SkeletonTracking.Api;

    /// <summary>
    /// Runs both APIs on one image: the engine's inference, then skeleton tracking.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Takes a licence file, an activation key file, a model file and an image file (a 24bpp
        /// BMP or PNG). Exits non-zero if either API failed.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: Selvivio.Example <licence file> <activation key file> <model file> <image file>");
                return 2;
            }

            using (Bitmap image = new Bitmap(args[3]))
            {
                bool inferred = Run("Selvivio.Api", () => Infer(args[0], args[1], args[2], image));
                string activationKeyFolder = Path.GetDirectoryName(Path.GetFullPath(args[1]));
                bool tracked = Run("Selvivio.SkeletonTracking.Api", () => Track(activationKeyFolder, args[2], image));
                return inferred && tracked ? 0 : 1;
            }
        }

        /// <summary>
        /// Runs one API's job and prints its NativeException, if any, with the ReturnCode.
        /// </summary>
        private static bool Run(string name, Action job)
        {
            try
            {
                job();
                return true;
            }
            catch (NativeException exception)
            {
                Console.WriteLine("{0} failed: {1}", name, exception.ReturnCode);
                return false;
            }
        }

        /// <summary>
        /// Prints each output buffer's layer name, layout and dimensions.
        /// </summary>
        private static void Infer(string licenceFile, string activationKeyFile, string modelFile, Bitmap image)
        {
            using (Api api = new Api(Plugin.CM_INTEL_PLUGIN, licenceFile, activationKeyFile))
            {
                api.LoadModel(TargetComputeDevice.CM_CPU, modelFile);
                api.InferResults(image, out Buffer[] buffers);
                foreach (Buffer buffer in buffers)
                {
                    IEnumerable<int> dimensions = Enumerable.Range(0, buffer.buffer.Rank).Select(buffer.buffer.GetLength);
                    Console.WriteLine("{0} {1} [{2}]", buffer.layername, buffer.layout, string.Join(", ", dimensions));
                }
            }
        }

        /// <summary>
        /// Prints each skeleton's id and keypoints, tracked on pipeline 1.
        /// </summary>
        private static void Track(string activationKeyFolder, string modelFile, Bitmap image)
        {
            using (SkeletonApi api = new SkeletonApi(activationKeyFolder))
            {
                api.LoadModel(TargetComputeDevice.CM_CPU, modelFile);
                api.RunSkeletonTracking(ref image, 256, out List<SkeletonApi.SkeletonKeypoints> skeletons, 1);
                foreach (SkeletonApi.SkeletonKeypoints skeleton in skeletons)
                {
                    IEnumerable<string> keypoints = skeleton.listJoints.Select(
                        (joint, j) => string.Format("({0:0.#}, {1:0.#}: {2:0.##})", joint.x, joint.y, skeleton.listConfidences[j]));
                    Console.WriteLine("id {0}: {1}", skeleton.id, string.Join(" ", keypoints));
                }
            }
        }
    }
}
