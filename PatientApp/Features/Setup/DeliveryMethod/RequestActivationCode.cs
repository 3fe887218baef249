/*
 * Asks the server to send an activation code through a chosen channel, and reduces the outcome to
 * a Result. ExecuteAsync gathers phone, Azure, remote config and setup data into a header payload,
 * then calls IMerlinDotNet.RequestActivationCode with a fresh cancellation token. It passes the
 * response through EvaluateResponse, which branches first on transport status and then on the
 * response body. Exceptions are logged and leave the default MerlinDotNetError. Cancel can be
 * called from the view model while the call is pending, and reaches it through the shared
 * CancellationTokenSource field.
 */
using PatientApp.Features.Base;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Web;
using Cytebex.Services.MerlinDotNet;
using Cytebex.Services.MerlinDotNet.Json;
using Cytebex.Services.Platform.Security;
using PatientApp.Data;

namespace PatientApp.Features.Setup.DeliveryMethod
{
	public struct Params
	{
		public string DeliveryType { get; }
		public Params(Data.Enums.DeliveryMethodType deliveryMethod)
		{
			// Stores the enum member name, so DeliveryMethodType.Email becomes "Email"; this text
			// is what the request sends.
			DeliveryType = deliveryMethod.ToString();
		}
	}

	public class RequestActivationCode : IUseCaseAsync<Params, Result>
	{
		private CancellationTokenSource cancellationTokenSource;

		public async Task<Result> ExecuteAsync(Params parameters)
		{

			// Returned unchanged if the call throws or the response is never evaluated.
			Result result = Result.MerlinDotNetError;
			// Created per call and kept in a field so that Cancel can reach the token of the
			// request in flight.
			cancellationTokenSource = new CancellationTokenSource();
			try
			{
				IMerlinDotNet merlinDotNet = ServiceUtil.Get<IMerlinDotNet>();

				string deliveryMethod = parameters.DeliveryType;
				IPhoneData phoneData = Repository.Get<IPhoneDAO>().CurrentPhoneData;
				IAzureData azureData = Repository.Get<IAzureDAO>().AzureData;
				IRemoteConfigData remoteConfigData = Repository.Get<IRemoteConfigDAO>().RemoteConfigData;
				var setupData = Repository.Get<ISetupDAO>().SetupData;
				string userRecordId = setupData.UserRecordId.ToString();

				// RegistrationCode is sent empty because at this step no code has been issued yet.
				HeaderPayload xHeaderPayload = new HeaderPayload
				{
					AppModelNumber = phoneData.AppModel,
					AppVersion = phoneData.AppVer,
					AzureId = azureData.AzureId,
					Manufacturer = phoneData.Make,
					OSName = phoneData.Os,
					PublicKey = ServiceUtil.Get<ISecurity>().KeyPairPkcs10("AliasAppEcKeyPair"),
					PublicToken = remoteConfigData.ServerEnvironmentData.PublicToken,
					RegistrationCode = string.Empty,
					Locale = phoneData.Locale
				};

				try
				{
					WebResponse<ValidateResponse> response = await merlinDotNet.RequestActivationCode<ValidateResponse>(deliveryMethod, userRecordId, xHeaderPayload, cancellationTokenSource.Token).ConfigureAwait(false);

					result = EvaluateResponse(response);
				}
				catch (Exception exception)
				{
					Log.Error(LogEnum.DeliveryMethod_epp_us_pa_764, exception);
				}
				finally
				{
					cancellationTokenSource.Dispose();
				}
			}
			catch (TaskCanceledException)
			{
				//Request canceled,continue back to previous page...
			}
			catch (Exception exception)
			{
				Log.Error(LogEnum.DeliveryMethod_epp_us_pa_764, exception);
			}
			finally
			{
				cancellationTokenSource.Dispose();
				cancellationTokenSource = null;
			}

			return result;
		}

		public void Cancel()
		{
			try
			{
				// The null-conditional covers calls made before any request starts and after
				// ExecuteAsync has cleared the field.
				cancellationTokenSource?.Cancel();
			}
			catch (ObjectDisposedException)
			{
				//operation completed and disposed
			}
		}

		private Result EvaluateResponse(WebResponse<ValidateResponse> response)
		{
			// Logs the whole response before it is mapped.
			Log.Info(LogEnum.DeliveryMethod_epp_us_pa_686, response);
			Result toReturn = Result.MerlinDotNetError;
			// Any status not listed here keeps MerlinDotNetError.
			switch (response.ResponseStatus)
			{
				case ResponseStatus.Successful:
					toReturn = EvaluateSuccessfulResponse(response.ResponseObject);
					break;
				case ResponseStatus.Error:
					toReturn = EvaluateFailedResponse(response);
					break;
				case ResponseStatus.NetworkUnavailable:
					toReturn = Result.NetworkUnavailable;
					break;
				case ResponseStatus.ServerUnavailable:
					toReturn = Result.ServerUnavailable;
					break;
				case ResponseStatus.Canceled:
					toReturn = Result.Canceled;
					break;
			}
			Log.Info(LogEnum.DeliveryMethod_epp_us_pa_603, toReturn);
			return toReturn;
		}

		private Result EvaluateFailedResponse(WebResponse<ValidateResponse> response)
		{
			Result toReturn = Result.MerlinDotNetError;
			// Only HTTP 500 is told apart; any other error code, such as 404, yields
			// MerlinDotNetError.
			if (response.ResponseCode == HttpStatusCode.InternalServerError)
			{
				toReturn = Result.InternalServerError;
			}

			return toReturn;
		}

		private Result EvaluateSuccessfulResponse(ValidateResponse validateResponse)
		{
			var setupData = Repository.Get<ISetupDAO>();
			Result toReturn = Result.MerlinDotNetError;

			// The checks run in order. Both the "not exhausted" and "exhausted" cases proceed to
			// code entry and differ only in the stored AcRequestsRemain flag. A lockout stops with
			// MaxAttemptsExceeded. If no check matches, the result is MerlinDotNetError and the
			// flag is left untouched.
			if (validateResponse.RequestsNotExhausted())
			{
				setupData.SetupData.AcRequestsRemain = true;
				toReturn = Result.ProceedToCodeEntry;
			}
			else if (validateResponse.RequestsExhausted())
			{
				setupData.SetupData.AcRequestsRemain = false;
				toReturn = Result.ProceedToCodeEntry;
			}
			else if (validateResponse.IsLockedOut())
			{
				setupData.SetupData.AcRequestsRemain = false;
				toReturn = Result.MaxAttemptsExceeded;
			}
			return toReturn;
		}
	}
}
