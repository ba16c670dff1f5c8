namespace Global
{
}
