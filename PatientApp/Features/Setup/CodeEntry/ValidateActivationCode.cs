/*
 * Sends the entered activation code, device serial number, birth date and a header built from
 * phone, Azure and remote configuration data to the validation service, then maps the response to
 * a Result for the caller. On a successful exchange it first stores pairing data (model number,
 * bond credential, auth public key, identity record) in setup data. It then checks the response
 * for success, failure, new-code-required or lockout, in that order. Failed exchanges map to
 * server, network or internal-error results, and a caught exception or unmatched case yields
 * MerlinDotNetError. Cancel can stop a call in flight through the token source held for its
 * duration.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Cytebex.Config;
using Cytebex.Services.MerlinDotNet;
using Cytebex.Services.MerlinDotNet.Json;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Web;
using PatientApp.Data;
using PatientApp.Data.Enums;
using PatientApp.Features.Base;
using PatientApp.Features.Setup;
using PatientApp.Utilities;

namespace PatientApp.Features.Setup.CodeEntry
{
    public class ValidateActivationCode : IUseCaseAsync<Params, Result>
    {
        /// <summary>
        /// Non-null only while ExecuteAsync is running; Cancel relies on this.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public async Task<Result> ExecuteAsync(Params parameters)
        {
            // Returned when an exception is caught or when no later mapping applies.
            Result result = Result.MerlinDotNetError;
            var client = ServiceUtil.Get<IMerlinDotNet>();

            string serialNumber = ServiceUtil
                .Get<Cytebex.Services.IMD.IDevice>()
                .SerialNumber;
            IPhoneData phoneData = Repository.Get<IPhoneDAO>().CurrentPhoneData;
            IAzureData azureData = Repository.Get<IAzureDAO>().AzureData;
            IRemoteConfigData remoteConfigData = Repository.Get<IRemoteConfigDAO>().RemoteConfigData;
            // Only the DateTime part of the stored birth date is sent.
            DateTime dob = Repository.Get<ISetupDAO>().SetupData.DateOfBirth.DateTime;
            string activationCode = parameters.ActivationCode;
            string operatingSystem = phoneData.Os;

            cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // The registration code goes both in this header and as a call argument; the
                // public key is produced from the named key pair.
                HeaderPayload headerPayload = new HeaderPayload
                {
                    AppModelNumber = phoneData.AppModel,
                    AppVersion = phoneData.AppVer,
                    AzureId = azureData.AzureId,
                    Manufacturer = phoneData.Make,
                    OSName = phoneData.Os,
                    PublicKey = ServiceUtil.Get<Cytebex.Services.Platform.Security.ISecurity>().KeyPairPkcs10("AliasAppEcKeyPair"),
                    PublicToken = remoteConfigData.ServerEnvironmentData.PublicToken,
                    RegistrationCode = activationCode,
                    Locale = phoneData.Locale
                };

                // ConfigureAwait(false) means the response evaluation and setup-data writes below
                // may run off the calling thread.
                WebResponse<ValidateResponse> validation = await client.ValidatePatient<ValidateResponse>(
                    serialNumber,
                    dob,
                    activationCode,
                    operatingSystem,
                    headerPayload,
                    cancellationTokenSource.Token)
                    .ConfigureAwait(false);

                result = EvaluateResponse(validation);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller sees MerlinDotNetError.
                Log.Error(LogEnum.FeatureCodeEntry, ex);
            }
            finally
            {
                // Disposing and nulling after every call, successful or not, leaves Cancel with
                // nothing to cancel until the next call.
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
            }

            return result;

        }

        public void Cancel()
        {
            try
            {
                // The null check and the catch cover a call that is not running, or a source
                // disposed between the check and Cancel.
                cancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // ignore
            }
        }

        private Result EvaluateResponse(WebResponse<ValidateResponse> response)
        {
            Log.Info(LogEnum.FeatureCodeEntry, response);
            Result result = Result.MerlinDotNetError;

            // Any status not listed keeps MerlinDotNetError.
            switch (response.ResponseStatus)
            {
                case ResponseStatus.Successful:
                    result = EvaluateSuccessfulResponse(response.ResponseObject);
                    break;
                case ResponseStatus.Error:
                case ResponseStatus.ServerUnavailable:
                case ResponseStatus.NetworkUnavailable:
                    result = EvaluateFailedResponse(response);
                    break;
                case ResponseStatus.Canceled:
                    result = Result.Canceled;
                    break;
                default:
                    break;
            }

            Log.Info(LogEnum.FeatureCodeEntry, result);

            return result;
        }


        private Result EvaluateSuccessfulResponse(ValidateResponse validateResponse)
        {
            Result result = Result.MerlinDotNetError;
            
            // Saving runs before a null credential is replaced, so a missing credential skips
            // extraction instead of extracting from an empty string.
            SaveDataForPairing(validateResponse);

            if (validateResponse.ImdBondCredential == null)
            {
                validateResponse.ImdBondCredential = string.Empty;
            }
              
            // Checks run in order and the first match wins; success also needs a device
            // credential.
            if (validateResponse.IsACValidationSuccessful() && validateResponse.HasImdCredential())
            {
                Log.Verify(LogEnum.FeatureCodeEntry);
                result = Result.ProceedToPairing;
            }
            else if (validateResponse.IsACValidationFailure())
            {
                result = Result.InvalidActivationCode;
            }
            else if (validateResponse.IsNewACVRequired())
            {
                result = Result.NewCodeRequired;
            }
            else if (validateResponse.IsLockedOut())
            {
                // Clears the flag in setup data, so NewCodeButtonEnabled in the code-entry view
                // model then reads false.
                Repository.Get<ISetupDAO>().SetupData.AcRequestsRemain = false;
                result = Result.MaxAttemptsExceeded;
            }

            return result;
        }

        private void SaveDataForPairing(ValidateResponse validateResponse)
        {
            ApplicationConfiguration configuration = ServiceUtil.Get<IConfigurationManager>().GetConfigurations();
            var device = ServiceUtil.Get<Cytebex.Services.IMD.IDevice>();

            var setupData = Repository.Get<ISetupDAO>().SetupData;
            // Overwritten on every successful response, even with null.
            setupData.AbbreviatedModelNumber = validateResponse.AbbreviatedModelNumber;

            if (validateResponse.ImdBondCredential != null)
            {
                Log.Info(LogEnum.FeatureCodeEntry);

                string bondCredentialKey = configuration.BondCredentialIdentifier;

                // The credential arrives URL-safe Base64 encoded. It is decoded to UTF-8 text and
                // handed to the extractor with the configured identifier. The extracted bytes are
                // stored as standard Base64, or as null when the extractor returns null.
                byte[] credentialBytes = CredentialExtractor.ExtractCredential(
                    bondCredentialKey,
                    validateResponse.ImdBondCredential.Base64UrlSafeDecode()?.Utf8Decode());

                setupData.ImdBondCredential = credentialBytes?.Base64Encode();

                Log.Info(LogEnum.FeatureCodeEntry, "***");
            }

            if (validateResponse.MerlinAuthPublicKey != null)
            {
                // Stored as the decoded UTF-8 text, not the encoded form.
                setupData.MerlinDotNetAuthPublicKey = validateResponse.MerlinAuthPublicKey
                    .Base64UrlSafeDecode()
                    .Utf8Decode();
            }

            // Only a present record overwrites the stored one.
            if (validateResponse.PatientAppIdentityRecord != null)
            {
                setupData.PatientAppIdentityRecord = validateResponse.PatientAppIdentityRecord;
            }
        }

        private Result EvaluateFailedResponse(WebResponse<ValidateResponse> response)
        {
            Result result = Result.MerlinDotNetError;
            Log.Verify(LogEnum.FeatureInformationReview);
            Log.Verify(LogEnum.FeatureCodeEntry);

            // Network and server statuses take precedence over the HTTP code. An Error status maps
            // to InternalServerError only for HTTP 500; other codes keep MerlinDotNetError.
            if (response.ResponseStatus == ResponseStatus.ServerUnavailable)
            {
                result = Result.ServerUnavailable;
            }
            else if (response.ResponseStatus == ResponseStatus.NetworkUnavailable)
            {
                result = Result.NetworkUnavailable;
            }
            else if (response.ResponseCode == HttpStatusCode.InternalServerError)
            {
                result = Result.InternalServerError;
            }

            return result;
        }
    }

    /// <summary>
    /// Value type that carries the code to ExecuteAsync; a default instance has a null code.
    /// </summary>
    public struct Params
    {
        public string ActivationCode { get; }

        public Params(string activationCode)
        {
            ActivationCode = activationCode;
        }
    }
}
