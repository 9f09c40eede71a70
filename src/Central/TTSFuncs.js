function TTS_Speak(AText) {
}
