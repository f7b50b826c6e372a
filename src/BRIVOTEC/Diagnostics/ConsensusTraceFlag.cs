namespace BRIVOTEC.Diagnostics
{
}
