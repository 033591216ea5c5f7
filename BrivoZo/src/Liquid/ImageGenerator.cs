/*
 * Generates an image through the OpenAI API and saves it to disk. Constructor builds the client
 * the same way Chat does. CreateImageFile starts the async create, spins until imageResult is set
 * or error becomes non-empty, then decodes the first image's base64 data and writes the bytes to
 * the path. It returns true on success and false after raising an error.
 */
using System;
using System.IO;
using System.Threading;
using BrivoZo.Exec;
using OpenAI_API;
using OpenAI_API.Images;

namespace BrivoZo.Liquid
{
    public class ImageGenerator : Object
    {
        protected OpenAIAPI api;
        protected ImageResult imageResult;
        protected string error;

        public ImageResult ImageResult =>
            imageResult;

        public string Error =>
            error;

        public ImageGenerator(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect() =>
            "ImageGenerator";

        public void Constructor()
        {
            base.Constructor();
            if (!Program.HasOpenAI)
            {
                RaiseError(ErrorCode.KeyNotFound, "");
                return;
            }
            error = "";
            try
            {
                api = new OpenAIAPI(Program.OpenAIAPIKey) { ApiUrlFormat = Program.OpenAIAPIUrlFormat };
            }
            catch (Exception exception)
            {
                error = exception.ToString();
                RaiseError(ErrorCode.Denied, "");
            }
        }

        /// <summary>
        /// Clears error and imageResult before any await, so the caller's loop waits for this
        /// request's result. Only sizes 256, 512 and 1024 map to an image size. Exactly one image
        /// is requested, returned inline as base64 JSON.
        /// </summary>
        private async void create(string prompt, int size)
        {
            error = "";
            imageResult = null;
            try
            {
                ImageSize imageSize;
                switch (size)
                {
                    case 256:
                        imageSize = ImageSize._256;
                        break;
                    case 512:
                        imageSize = ImageSize._512;
                        break;
                    case 1024:
                        imageSize = ImageSize._1024;
                        break;
                    default:
                        // Setting error also ends the wait in CreateImageFile.
                        error = "Size must be 256, 512 or 1024";
                        RaiseError(ErrorCode.IllegalQuantity, "");
                        return;
                }
                ImageGenerationRequest request = new ImageGenerationRequest
                {
                    Prompt = prompt,
                    NumOfImages = 1,
                    Size = imageSize,
                    ResponseFormat = ImageResponseFormat.B64_json
                };
                imageResult = await api.ImageGenerations.CreateImageAsync(request);
            }
            catch (Exception exception)
            {
                error = exception.ToString();
                RaiseError(ErrorCode.Denied, "");
            }
        }

        public bool CreateImageFile(string path, string prompt, int size = 256)
        {
            try
            {
                // Example: a size of 300 makes create set error and raise IllegalQuantity. The
                // loop then raises Denied as well and returns false, and nothing is written.
                create(prompt, size);
                while (imageResult == null)
                {
                    Thread.Sleep(0);
                    if (error != "")
                    {
                        RaiseError(ErrorCode.Denied, "");
                        return false;
                    }
                }
                // A result without data is treated as failure. Only the first entry is read,
                // matching the single image that was requested.
                if (imageResult.Data == null)
                {
                    RaiseError(ErrorCode.Denied, "");
                    return false;
                }
                byte[] bytes = Convert.FromBase64String(imageResult.Data[0].Base64Data);
                // Any existing file at the path is replaced with the decoded bytes.
                File.WriteAllBytes(path, bytes);
            }
            catch (Exception exception)
            {
                error = exception.ToString();
                RaiseError(ErrorCode.Denied, "");
                return false;
            }
            return true;
        }

        protected override void shutdown()
        {
            // The client and the last result are dropped after the base shutdown.
            base.shutdown();
            api = null;
            imageResult = null;
        }
    }
}
