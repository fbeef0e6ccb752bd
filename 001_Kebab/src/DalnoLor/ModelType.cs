/*
 * Four model choices, small or big, Text or Vl; SmallText is the default.
 */
namespace Kebab.DalnoLor;

public enum ModelType
{
    SmallText,
    BigText,
    SmallVl,
    BigVl,
}
