/* Signature of SOLNOTECAnalog.onAnalog: receives the newest analog level. */
namespace SOLNOTEC.Support
  {
  public delegate void SOLNOTECAnalogChanged(ushort value);
  }
