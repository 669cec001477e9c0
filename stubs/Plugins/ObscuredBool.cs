// Stand-in for the Anti-Cheat Toolkit plug-in's ObscuredBool: the value is kept XOR-ed with a random key.
namespace CodeStage.AntiCheat.ObscuredTypes {
  public struct ObscuredBool {
    static readonly System.Random random = new System.Random();
    readonly byte key, hidden;

    ObscuredBool(bool value) {
      this.key = (byte) random.Next(1, 256);
      this.hidden = (byte) ((value ? 1 : 0) ^ this.key);
    }

    public static implicit operator ObscuredBool(bool value) {
      return new ObscuredBool(value);
    }

    public static implicit operator bool(ObscuredBool value) {
      return (value.hidden ^ value.key) == 1;
    }
  }
}
