/*
 * Carries one captured viewport as data set only at initialization: color and depth image paths,
 * pixel size, camera metadata and capture time.
 */
using System;
using PriviRo.AiRender.Core.Capabilities;

namespace PriviRo.AiRender.Core.Capture
{
    public sealed class ViewportCapturePackage
    {
        public string ColorImagePath { get; init; }

        public string DepthImagePath { get; init; }

        public PixelSize PixelSize { get; init; }

        public ViewportCameraMetadata Camera { get; init; }

        public DateTimeOffset CapturedAtUtc { get; init; }
    }
}
