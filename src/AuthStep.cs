/*
 * Names the stages of signing in, creating an account and recovering a password.
 */
namespace MeetingCopilot.Core;

public enum AuthStep {
  SignIn,
  CreateAccount,
  VerifyEmail,
  ForgotPassword,
  ResetPassword
}
