namespace Tools
{
    public static class MathUtils
    {
        // The app's speech setting; LoginPage hands it to 通信.TTS before each sign-in.
        public static bool TTS;
    }
}
