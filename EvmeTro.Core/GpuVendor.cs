/*
 * Enumerates GPU vendors; Unknown is first, so it is the default value.
 */
namespace EvmeTro.Core;
public enum GpuVendor { Unknown, Amd, Nvidia, Intel }
