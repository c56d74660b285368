public class Placeholder_ { }
