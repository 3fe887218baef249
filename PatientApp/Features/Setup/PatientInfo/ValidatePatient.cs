/*
 * Validates a patient's serial number and date of birth against a remote service and turns the
 * reply into a Result. ExecuteAsync builds a request header from the stored phone, Azure and
 * remote config data, then calls the service with a fresh cancellation token. On a successful
 * reply it persists the returned data and picks the next setup step. Cancel may be called while
 * ExecuteAsync is awaiting; the token source is disposed and cleared when the run ends, so a later
 * Cancel does nothing.
 */
using Cytebex.Services.MerlinDotNet;
using Cytebex.Services.MerlinDotNet.Json;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Web;
using Cytebex.Services.Platform;
using Cytebex.Services.IMD;
using PatientApp.Data;
using PatientApp.Features.Base;
using System;
using PatientApp.Utilities;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Cytebex.Services.Platform.Security;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Data;
using System.Security.Cryptography.X509Certificates;

namespace PatientApp.Features.Setup.PatientInfo
{
    /// <summary>
    /// Immutable value pair of the serial number and date of birth passed into one validation run.
    /// </summary>
    public struct Params
    {
        public string SerialNumber { get; }
        public DateTime DateOfBirth { get; }

        public Params(string imdSerialNumber,
                     DateTime dateOfBirth)
        {
            this.SerialNumber = imdSerialNumber;
            this.DateOfBirth = dateOfBirth;
        }
    }

    public class ValidatePatient: IUseCaseAsync<Params, Result>
    {
        /// <summary>
        /// Exists only while ExecuteAsync runs. It is created at the start and disposed and set to
        /// null in the finally block.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public async Task<Result> ExecuteAsync(Params parameters)
        {
            // Stays MerlinDotNetError if header construction throws or the run is cancelled before
            // the call starts.
            Result result = Result.MerlinDotNetError;

            var phoneData  = Repository.Get<IPhoneDAO>().CurrentPhoneData;
            var azureData  = Repository.Get<IAzureDAO>().AzureData;
            var configData = Repository.Get<IRemoteConfigDAO>().RemoteConfigData;

            var merlinDotNet = ServiceUtil.Get<IMerlinDotNet>();

            var serialNumber = parameters.SerialNumber;
            var dateOfBirth = parameters.DateOfBirth;
            var os = phoneData.Os;

            this.cancellationTokenSource = new CancellationTokenSource();

            try
            {
                var headerPayload = new HeaderPayload()
                {
                    AppModelNumber = phoneData.AppModel,
                    AppVersion     = phoneData.AppVer,
                    AzureId        = azureData.AzureId,
                    Manufacturer   = phoneData.Make,
                    OSName         = phoneData.Os,
                    PublicKey      = ServiceUtil.Get<ISecurity>().KeyPairPkcs10("AliasAppEcKeyPair"),
                    PublicToken    = configData.ServerEnvironmentData.PublicToken,
                    RegistrationCode = string.Empty,
                    Locale           = phoneData.Locale
                };

                try
                {
                    // ConfigureAwait(false) lets the evaluation and persistence below run off the
                    // caller's context. The view model's own await still resumes on its context.
                    var response = await merlinDotNet.ValidatePatient<ValidateResponse>(serialNumber,
                                                                                        dateOfBirth,
                                                                                        activationCode: null,
                                                                                        deviceType: os,
                                                                                        headerPayload,
                                                                                        this.cancellationTokenSource.Token)
                                                                                .ConfigureAwait(false);

                    result = EvaluateResponse(parameters, response);
                }
                catch (Exception e)
                {
                    result = Result.ServerUnavailable;
                    Log.Error(LogEnum.System, exception: e);
                }
            }
            catch (TaskCanceledException)
            {
                // Cancellation request from user. Should be a no-op
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.System, exception: e);
            }
            finally
            {
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = null;
            }

            return result;
        }

        /// <summary>
        /// A Cancel that arrives between Dispose and the field being cleared hits a disposed
        /// source; the ObjectDisposedException is ignored so Cancel never throws.
        /// </summary>
        public void Cancel()
        {
            try
            {
                cancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private Result EvaluateResponse(Params parameters,
                                        WebResponse<ValidateResponse> response)
        {
            Log.Info(LogEnum.ValidateResponseReceived, args: response);

            Result result = Result.MerlinDotNetError;

            // A status not listed keeps the MerlinDotNetError default.
            switch (response.ResponseStatus)
            {
                case ResponseStatus.Successful : 
                    result = EvaluateSuccessfulResponse(parameters, response);
                    break;
                case ResponseStatus.Error :
                    result = EvaluateFailedResponse(response);
                    break;
                case ResponseStatus.NetworkUnavailable :
                    result = Result.NetworkUnavailable;
                    break;
                case ResponseStatus.ServerUnavailable :
                    result = Result.ServerUnavailable;
                    break;
                case ResponseStatus.Canceled :
                    result = Result.Canceled;
                    break;
            }

            Log.Info(LogEnum.ValidationResult, args: result);

            // Only the two outcomes that move setup forward get the first verify entry; every
            // other result logs the no-attempt-charge entry.
            if(result == Result.ProceedToPairing
            || result == Result.ActivationCodeRequired)
            {
                Log.Verify(LogEnum.Child);
            }
            else
            {
                Log.Verify(LogEnum.ValidationFailNoAttemptCharge);
            }

            return result;
        }

        private Result EvaluateSuccessfulResponse(Params parameters,
                                                 WebResponse<ValidateResponse> response)
        {
            Result result = Result.MerlinDotNetError;

            // An empty body is reported as MerlinDotNetError, and nothing is persisted.
            if(response.ResponseObject == null)
            {
                Log.Error(LogEnum.ValidateResponseEmpty);
                return result;
            }

            ValidateResponse validateResponse = response.ResponseObject;
            // Data is persisted before any outcome is chosen, so it is stored even when none of
            // the branches below match.
            PersistData(parameters, validateResponse);

            if( validateResponse.ImdBondCredential != null )
            {
                Log.Verify(LogEnum.SoftPair);
            }

            // Checked first, so a credential or missing contacts leads to pairing even when the
            // request counts would also be exhausted or locked.
            if(validateResponse.HasImdCredential() || validateResponse.UserContacts == null)
            {
                var setupData = Repository.Get<ISetupDAO>().SetupData;
                setupData.AcRequestsRemain = true;
                result = Result.ProceedToPairing;
            }
            else if(validateResponse.RequestsNotExhausted())
            {
                var setupData = Repository.Get<ISetupDAO>().SetupData;
                setupData.AcRequestsRemain = true;
                result = Result.ActivationCodeRequired;
            }
            else if(validateResponse.RequestsExhausted())
            {
                var setupData = Repository.Get<ISetupDAO>().SetupData;
                setupData.AcRequestsRemain = false;
                result = Result.MaxAttemptsExceeded;
            }
            else if(validateResponse.IsLockedOut())
            {
                Log.Info(LogEnum.PatientLockedOut);
                var setupData = Repository.Get<ISetupDAO>().SetupData;
                setupData.AcRequestsRemain = false;
                result = Result.MaxAttemptsExceededLocked;
            }

            // If no branch matched, the result stays MerlinDotNetError and AcRequestsRemain is not
            // changed.
            return result;
        }


        private Result EvaluateFailedResponse(WebResponse<ValidateResponse> response)
        {
            Result result = Result.MerlinDotNetError;

            // HTTP 400 maps to RecordNotFound and HTTP 500 to InternalServerError. Any other code
            // keeps MerlinDotNetError.
            if( response.ResponseCode == HttpStatusCode.BadRequest)
            {
                result = Result.RecordNotFound;
            }
            else if (response.ResponseCode == HttpStatusCode.InternalServerError)
            {
                result = Result.InternalServerError;
            }
            
            return result;
        }

        void PersistData(Params parameters, ValidateResponse validateResponse)
        {
            var applicationConfiguration = ServiceUtil.Get<Cytebex.Config.IConfigurationManager>().GetConfigurations();
            // Writes the serial into the device service, which the view model reads back as
            // DeviceService.SerialNumber on its next visit.
            ServiceUtil.Get<IDevice>().SerialNumber = parameters.SerialNumber;

            Contacts contacts = validateResponse.UserContacts;

            ISetupData setupData   = Repository.Get<ISetupDAO>().SetupData;
            setupData.AbbreviatedModelNumber = validateResponse.AbbreviatedModelNumber;
            setupData.DateOfBirth            = parameters.DateOfBirth;
            setupData.UserRecordId           = validateResponse.UserRecordId;
            // Without contacts, both delivery fields get the literal "NOT_SET" rather than null.
            setupData.DeliveryEmail          = contacts?.Email ?? "NOT_SET";
            setupData.DeliverySms            = contacts?.PrimaryPhone ?? "NOT_SET";

            if( validateResponse.ImdBondCredential != null)
            {
                Log.Info(LogEnum.BondCredentialReceived);
                string bondCredentialIdentifier = applicationConfiguration.BondCredentialIdentifier;
                // The credential arrives as URL-safe Base64. It is decoded to a UTF-8 string
                // before extraction, and a failed decode gives null here.
                string imdBondCredential = validateResponse.ImdBondCredential.Base64UrlSafeDecode()?.Utf8Decode();
                byte[] certificate = CredentialExtractor.ExtractCredential(bondCredentialIdentifier, imdBondCredential);
                // The extracted certificate is stored as standard Base64. If extraction returns
                // null, the stored credential becomes null.
                setupData.ImdBondCredential = certificate?.Base64Encode();
                Log.Info(LogEnum.NewCertificateReceived, args: setupData.ImdBondCredential);
            }

            // Decoded the same way as the bond credential. When the field is absent, the
            // previously stored key is kept.
            if( validateResponse.MerlinAuthPublicKey != null)
            {
                setupData.MerlinDotNetAuthPublicKey = validateResponse.MerlinAuthPublicKey.Base64UrlSafeDecode().Utf8Decode();
            }

            // Only overwritten when the response carries a record, so an earlier value survives a
            // reply without one.
            if( validateResponse.PatientAppIdentityRecord != null )
            {
                setupData.PatientAppIdentityRecord = validateResponse.PatientAppIdentityRecord;
            }
        }
    }
}
