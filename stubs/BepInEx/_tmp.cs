namespace BepInEx { public class Placeholder {} }
