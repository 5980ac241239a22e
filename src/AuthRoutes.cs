/*
 * Holds the relative API paths for the auth config and for email-based sign-in, sign-up,
 * one-time-code verification and password recovery.
 */
namespace MeetingCopilot.Core;

public static class AuthRoutes {
  public const string Config = "/api/auth-config";
  public const string SignIn = "/api/auth/sign-in/email";
  public const string SignUp = "/api/auth/sign-up/email";
  public const string VerifyEmail = "/api/auth/email-otp/verify-email";
  public const string SendVerification = "/api/auth/email-otp/send-verification-otp";
  public const string ForgotPassword = "/api/auth/forget-password/email-otp";
  public const string ResetPassword = "/api/auth/email-otp/reset-password";
}
