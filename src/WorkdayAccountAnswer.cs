/*
 * Holds a credential plus remember, reuse, switch-mode and terms flags.
 */
namespace Evrovia.Windows;

internal sealed record WorkdayAccountAnswer(WorkdayCredential Credential, bool Remember = true, bool Reuse = true, bool SwitchMode = false, bool ApprovedTerms = false);
