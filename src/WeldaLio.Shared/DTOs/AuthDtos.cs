/*
 * Immutable records for email confirmation, password reset, and profile updates and reads, each
 * with its properties set at construction.
 */
namespace WeldaLio.Shared.DTOs;

public record ConfirmEmailRequest(string Code);
public record ForgotPasswordRequest(string Email);
public record ResetPasswordRequest(string Email, string Code, string NewPassword);
public record MessageResponse(string Message);
public record UpdateProfileRequest(string FullName, string CompanyName, string Email);
/// <summary>
/// A null MonthlyLimit lets the profile carry MonthlyUsed with no limit value.
/// </summary>
public record ProfileResponse(string FullName, string Email, string TcNo, string CompanyName,
    string[] Features, int MonthlyUsed, int? MonthlyLimit, bool EmailConfirmed);
