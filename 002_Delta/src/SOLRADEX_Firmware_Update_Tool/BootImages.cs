/*
 * Declares thirteen loader images, each a public static read-only byte array inside its own static
 * class named as shown. Every one of these arrays has length zero.
 */
namespace SOLRADEX_Firmware_Update_Tool
{
  // The built-in loader images that HCT_USB.SendCPUBootData sends are the maker's binaries and
  // are not part of this code base: empty placeholders, for which SendCPUBootData answers false.
  static class CPU1_Only_Flash { public static readonly byte[] CPU1_Only_Flash_Prog = new byte[0]; }
  /// <summary>
  /// readonly only stops the field from being pointed at another array. A zero-length array has no
  /// element to change, so each of these stays empty for the life of the process.
  /// </summary>
  static class CPU1_for_CPU2_Flash { public static readonly byte[] CPU1_for_CPU2_Flash_Prog = new byte[0]; }
  static class CPU1_NORMAL { public static readonly byte[] CPU1_NORMAL_Prog = new byte[0]; }
  static class CPU1_DFU { public static readonly byte[] CPU1_DFU_Prog = new byte[0]; }
  static class CPU2_Flash { public static readonly byte[] CPU2_Flash_Prog = new byte[0]; }
  static class CPU2_DFU_Flash { public static readonly byte[] CPU2_DFU_Flash_Prog = new byte[0]; }
  static class CPU1_VERIFY { public static readonly byte[] CPU1_VERIFY_Prog = new byte[0]; }
  static class CPU2_VERIFY { public static readonly byte[] CPU2_VERIFY_Prog = new byte[0]; }
  static class CPU1_Recover { public static readonly byte[] CPU1_Recover_Prog = new byte[0]; }
  static class CPU1_SectA { public static readonly byte[] CPU1_SectorA_Prog = new byte[0]; }
  static class CPU1_ProgAll { public static readonly byte[] CPU1_ProgAll_Prog = new byte[0]; }
  static class CPU1_VerifyAll { public static readonly byte[] CPU1_VerifyAll_Prog = new byte[0]; }
  static class CPU1_Dual_Flash { public static readonly byte[] CPU1_Dual_Flash_Prog = new byte[0]; }
}
