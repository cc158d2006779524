/*
 * Holds the single process-wide FADConVal settings object behind a static read-write property.
 */
namespace FileAuthorityDesigner;

/// <summary>
/// 設定値クラスの格納用変数
/// </summary>
public static class FADConfig
{
    public static FADConVal fadConval
    {
      get => _fadcnfval;
      set => _fadcnfval = value;
    }
    private static FADConVal _fadcnfval;
}
