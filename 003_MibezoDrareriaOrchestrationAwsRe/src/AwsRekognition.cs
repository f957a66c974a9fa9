/*
 * Sends image bytes to AWS Rekognition text detection and returns the service response as a JSON
 * string. DetectText checks its arguments, builds basic credentials from the key pair and a client
 * for the region, then wraps the bytes in a request. Nothing is kept between calls.
 */
using System;
using System.IO;
using Amazon;
using Amazon.Rekognition;
using Amazon.Rekognition.Model;
using Amazon.Runtime;
using Newtonsoft.Json;
using Image = Amazon.Rekognition.Model.Image;


namespace Mibezo.Drareria.Orchestration.Aws.Rekognition
{
    [Serializable]
    public class AwsRekognition
    {
        /// <summary>
        /// Region must be a system name such as "us-east-1". A new client is built on every call
        /// and disposed when the call ends.
        /// </summary>
        static AmazonRekognitionClient GetAwsClient(AWSCredentials creds,string Region) {
            return new AmazonRekognitionClient(creds, RegionEndpoint.GetBySystemName(Region));
        }
        static AWSCredentials GetAwsCredentials(string accessKey,string secretKey)
        {
            return new BasicAWSCredentials(accessKey, secretKey);
        }

        /// <summary>
        /// Nulls are checked in order (image, accessKey, secretKey, region), so the first null
        /// found decides the exception. Empty strings pass these checks.
        /// </summary>
        public string DetectText(string accessKey, string secretKey, string region, byte[] image) {
            if (image == null)
            {
                throw new ArgumentNullException("Parameter image can not be null");
            }
            if (accessKey == null)
            {
                throw new ArgumentNullException("Parameter accessKey can not be null");
            }
            if (secretKey == null)
            {
                throw new ArgumentNullException("Parameter secretKey can not be null");
            }
            if (region == null)
            {
                throw new ArgumentNullException("Parameter region can not be null");
            }
            // The using declaration disposes the client when the method returns, which is after
            // serialization has finished.
            using var client = GetAwsClient(GetAwsCredentials(accessKey, secretKey),region);
            var request = new DetectTextRequest()
            {
                Image = new Image() { Bytes = new MemoryStream(image) },
            };
            // The whole response object is serialized, not only the detected text.
            return JsonConvert.SerializeObject(client.DetectText(request));
        }
    }
}
