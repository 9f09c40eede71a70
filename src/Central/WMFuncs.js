function WM_Init() {
}
