namespace LfExport.Licensing;

/// <summary>What <see cref="LicenseGate.Evaluate"/> found.</summary>
public enum LicenseStatus { Valid, ExpiringSoon, Expired, NotYetValid, Missing, Invalid, WrongMachine, ClockRollback, NoKeyInBuild }
