function Index_DashboardInit(AData, AReload) {
}
