/*
 * Turns an OTP initialization response from the controller into the matching IOtpSeed, chosen by
 * its Type string and logged by kind; each branch passes on only the fields its seed type takes.
 */
namespace Shared.Client.Logic.Components.Controller;

using global::Shared.Client.Logic.Components.Controller.Contracts;
using global::Shared.Client.Logic.Components.UserAction.Types.Otp;

internal static class OtpSeedContractExtension
{
   internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
   {
      // The match is case-sensitive and exact, so "secret" would fall through to the default case.
      switch (otpInitializationResponseContract.Type)
      {
         case "Secret":
            Debug.Log.Info("New OTP Secret is received.");
            return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode, otpInitializationResponseContract.OtpAuthUrl, otpInitializationResponseContract.InputType);

         case "RadiusChallenge":
            // The full response message text is written to the log.
            Debug.Log.Info("Radius Challenge received. Message: " + otpInitializationResponseContract.ResponseMessage);
            return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage, otpInitializationResponseContract.State, otpInitializationResponseContract.Timeout, otpInitializationResponseContract.InputType);

         case "Push":
            Debug.Log.Info("Push OTP received.");
            return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);

         case "Fido2":
            Debug.Log.Info("FIDO2 OTP received.");
            return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);

         // Any other Type, including null, gives a NoSeed that carries only the input type.
         default:
            Debug.Log.Info("OTP seed is already initialized for this user.");
            return new NoSeed(otpInitializationResponseContract.InputType);
      }
   }
}
