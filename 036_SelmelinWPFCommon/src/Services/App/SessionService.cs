/*
 * Holds the logged-in user in memory. Login sets the code, type and student together; Logout
 * resets them to empty strings and null.
 */
using Selmelin.WPF.Common.Models.Domain;

namespace Selmelin.WPF.Common.Services.App;

/// <summary>지금 로그인한 사용자.</summary>
public partial class SessionService
{
    public string UserCode { get; private set; } = "";
    public string UserType { get; private set; } = "";
    /// <summary>
    /// May still be null after Login, because Login accepts a null student.
    /// </summary>
    public StudentInfo? CurrentStudent { get; private set; }

    public void Login(string userCode, string userType, StudentInfo? student)
    {
        UserCode = userCode;
        UserType = userType;
        CurrentStudent = student;
    }

    public void Logout()
    {
        UserCode = "";
        UserType = "";
        CurrentStudent = null;
    }
}
