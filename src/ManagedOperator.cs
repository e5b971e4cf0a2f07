using System.Windows;
using System.Windows.Controls;

namespace BrariTor;

/// <summary>
/// Record with value equality: two instances with equal fields compare equal.
/// </summary>
public sealed record ManagedOperator(
    int Id,
    string Email,
    string FullName,
    string Phone,
    string Status);
