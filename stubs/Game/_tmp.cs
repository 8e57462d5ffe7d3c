public class GamePlaceholder {}
